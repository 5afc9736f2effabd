/*
 * Wraps every request in a synchronization context that reports blocking waits. The single
 * BlockingMonitor is built once in the constructor and shared by the cached context and by any
 * per-request wrapper. For each request, Invoke installs that context, runs the rest of the
 * pipeline, and then puts back whatever context was current before. UseBlockingDetection adds the
 * middleware to an application pipeline.
 */
using System;
using System.Diagnostics.Tracing;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Diagnostics
{
    public class BlockingDetectionMiddleware
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly RequestDelegate _next;
        private readonly BlockingMonitor _monitor;
        private readonly DetectBlockingSynchronizationContext _detectBlockingSyncCtx;
        private readonly TaskBlockingListener _listener;

        public BlockingDetectionMiddleware(RequestDelegate next, ILoggerFactory loggerFactory, IHostApplicationLifetime lifetime)
        {
            _next = next;
            _loggerFactory = loggerFactory;
            _monitor = new BlockingMonitor(loggerFactory);
            _detectBlockingSyncCtx = new DetectBlockingSynchronizationContext(_monitor);
            _listener = new TaskBlockingListener(_monitor);
        }

        public async Task Invoke(HttpContext httpContext)
        {
            var syncCtx = SynchronizationContext.Current;

            // With no current context, the one shared instance is reused. Otherwise a new wrapper
            // is made for this request, so waits still go through the existing context while the
            // shared monitor sees them.
            SynchronizationContext.SetSynchronizationContext(syncCtx == null
                ? _detectBlockingSyncCtx
                : new DetectBlockingSynchronizationContext(_monitor, syncCtx));

            try
            {
                await _next(httpContext);
            }
            finally
            {
                // This runs in finally so the thread gets back its earlier context even when a
                // later middleware throws.
                SynchronizationContext.SetSynchronizationContext(syncCtx);
            }
        }
    }

    public static class BlockingDetectionMiddlewareExtensions
    {
        public static IApplicationBuilder UseBlockingDetection(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<BlockingDetectionMiddleware>();
        }
    }
}
