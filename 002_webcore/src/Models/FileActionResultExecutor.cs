/*
 * Sends a file from disk to the HTTP response as a download, in chunks whose size changes with how
 * fast each write and flush completes. ExecuteAsync checks its arguments and that the file exists,
 * then sets the status and download headers. It then reads the file with a BinaryReader and writes
 * each chunk to the response body until the file ends or the client aborts. If the loop stops
 * while a chunk is still pending, the method throws.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Extensions;
using System.Text;
using System.Web;
using System.Collections.Generic;

namespace web_core.Models
{
    public class FileActionResultExecutor :
        FileResultExecutorBase,
        IActionResultExecutor<FileActionResult>
    {
        public FileActionResultExecutor(ILoggerFactory loggerFactory)
            : base(CreateLogger<FileActionResultExecutor>(loggerFactory))
        {
        }

        public async Task ExecuteAsync(ActionContext context, FileActionResult result)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            var fInfo = new FileInfo(result.PathToFile);

            // The missing-file check runs before the response is cleared, so a missing file leaves
            // the response untouched.
            if (!fInfo.Exists)
            {
                throw new FileNotFoundException("The file was not found.", result.PathToFile);
            }
            using var file = new FileStream(result.PathToFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var binaryReader = new BinaryReader(file);
            
            // startBytes stays 0, so Content-Length is the full file length.
            var startBytes = 0L;

            //eventually free stream
            context.HttpContext.Response.Clear();
            
            context.HttpContext.Response.StatusCode = 200;
            // TryAdd keeps any value already present for a header rather than replacing it.
            context.HttpContext.Response.Headers.TryAdd("Accept-Ranges", "bytes");
            
            // The name is percent-escaped so non-ASCII characters survive inside the header value.
            context.HttpContext.Response.Headers.TryAdd("Content-Disposition", $"attachment; filename*=UTF-8''{Uri.EscapeDataString(result.FileName)}");
            context.HttpContext.Response.Headers.TryAdd("Content-Length", $"{file.Length - startBytes}");
            context.HttpContext.Response.Headers.TryAdd("Connection", "Keep-Alive");

            var packetSize = 32768;
            var buffer = binaryReader.ReadBytes(packetSize);
            var watch = new Stopwatch();    
            // ReadBytes returns an empty array at end of file, which ends the loop normally.
            while (buffer.Length > 0 && !context.HttpContext.RequestAborted.IsCancellationRequested)
            {
                watch.Reset();
                watch.Start();
                
                await context.HttpContext.Response.Body.WriteAsync(buffer);
                await context.HttpContext.Response.Body.FlushAsync();
                buffer = binaryReader.ReadBytes(packetSize);
                
                watch.Stop();
                
                var ts = watch.Elapsed;
                // A write taking 120 ms grows a 32768-byte chunk to 65536, and one taking 450 ms
                // shrinks it again. Size never drops below 32768, and exactly 300 ms leaves it
                // unchanged.
                if (ts.TotalMilliseconds < 300) packetSize += 32768;
                if (ts.TotalMilliseconds > 300  && packetSize > 32768) packetSize -=32768;
            }
            
            binaryReader.Close();

            // A non-empty buffer here means the loop ended through client abort. The message says
            // the data transfer broke off unexpectedly.
            if (buffer.Length > 0)
            {
                throw new Exception("Ошибка. Передача данных неожиданно оборвалась");
            }
        }
    }
}
