// Stand-in for four outside servers that web_core talks to, run as one program on 127.0.0.1:
// - the OpenID Connect provider (sign-in service), under /.well-known/openid-configuration and
//   /connect/* (OidcProvider.cs);
// - the SMEV 3 interchange, under /smev3 (Smev3Exchange.cs);
// - the Rosreestr Online reference site, under /roi (RosreestrOnline.cs);
// - the licence service, which answers every other path (for example /license/..., /licensing/...)
//   with 403 "refused". No key or setting makes it grant anything.
// It is a separate program and is not compiled into the web program.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace StandInServer
{
    public static class Program
    {
        /// <summary>
        /// Used when neither --urls, ASPNETCORE_URLS nor a "Urls" setting names an address.
        /// </summary>
        public const string DEFAULT_URL = "http://127.0.0.1:5100";

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            var urls = builder.Configuration["urls"];
            if (string.IsNullOrWhiteSpace(urls))
            {
                urls = DEFAULT_URL;
            }
            builder.WebHost.UseUrls(urls);

            var settings = builder.Configuration.GetSection("Provider").Get<ProviderSettings>() ?? new ProviderSettings();
            var provider = new OidcProvider(settings);

            var app = builder.Build();
            // An issuer with a path ("http://127.0.0.1:5100/realm") serves the endpoints under that path.
            var pathBase = provider.IssuerPathBase;
            if (!string.IsNullOrEmpty(pathBase))
            {
                app.UsePathBase(pathBase);
            }
            app.UseRouting();

            provider.MapEndpoints(app);
            new Smev3Exchange().MapEndpoints(app);
            RosreestrOnline.MapEndpoints(app);

            // The licence service: whatever the licensing client asks, the answer is a refusal.
            // The catch-all has the lowest precedence, so the provider's routes above still win.
            app.Map("/{**path}", RefuseLicence);

            app.Logger.LogInformation("Stand-in server on {Urls}: OpenID Connect provider for client '{ClientId}', user '{UserName}'; every other path is the licence service, which refuses.",
                urls, settings.ClientId, settings.UserName);
            app.Run();
        }

        /// <summary>
        /// The licence service's only answer.
        /// </summary>
        private static IResult RefuseLicence(HttpContext context)
        {
            return Results.Json(new
            {
                granted = false,
                status = "refused",
                message = "Licence refused: the licence service stand-in grants nothing.",
                path = context.Request.Path.Value
            }, statusCode: StatusCodes.Status403Forbidden);
        }
    }
}
