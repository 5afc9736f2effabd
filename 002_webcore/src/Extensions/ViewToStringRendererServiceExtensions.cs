/*
 * Registers ViewToStringRendererService together with accessors for the current HTTP context and
 * action context.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace web_core.Extensions
{
    public static class ViewToStringRendererServiceExtensions
    {
        public static void AddViewToStringRendererService(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            // TryAdd keeps an IActionContextAccessor registered earlier instead of adding a second
            // one.
            services.TryAddSingleton<IActionContextAccessor, ActionContextAccessor>();
            
            // Scoped, so each request gets its own instance.
            services.AddScoped<ViewToStringRendererService, ViewToStringRendererService>();
        }
    }
}
