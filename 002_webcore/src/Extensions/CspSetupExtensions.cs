/*
 * Lets startup code describe a Content Security Policy fluently and hand it to CspMiddleware.
 * UseCsp creates a CspOptionsBuilder and runs the caller's delegate on it. Build then gathers each
 * directive builder's source list into one CspOptions, which is passed to the middleware's
 * constructor. The builders have internal constructors, so callers reach them only through UseCsp.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;

namespace web_core.Extensions
{
    public sealed class CspOptions
    {
        public List<string> Defaults { get; set; } = new List<string>();
        public List<string> Scripts { get; set; } = new List<string>();
        public List<string> Styles { get; set; } = new List<string>();
        public List<string> Images { get; set; } = new List<string>();
        public List<string> Fonts { get; set; } = new List<string>();
        public List<string> Media { get; set; } = new List<string>();
    }

    public sealed class CspOptionsBuilder
    {
        public CspDirectiveBuilder Defaults { get; set; } = new CspDirectiveBuilder();
        public CspDirectiveBuilder Scripts { get; set; } = new CspDirectiveBuilder();
        public CspDirectiveBuilder Styles { get; set; } = new CspDirectiveBuilder();
        public CspDirectiveBuilder Images { get; set; } = new CspDirectiveBuilder();
        public CspDirectiveBuilder Fonts { get; set; } = new CspDirectiveBuilder();
        public CspDirectiveBuilder Media { get; set; } = new CspDirectiveBuilder();

        private readonly CspOptions options = new CspOptions();

        internal CspOptionsBuilder() { }

        /// <summary>
        /// The lists are assigned, not copied, so CspOptions shares them with the directive
        /// builders. Inside UseCsp, Build runs once, after the delegate has finished.
        /// </summary>
        internal CspOptions Build()
        {
            options.Defaults = Defaults.Sources;
            options.Scripts = Scripts.Sources;
            options.Styles = Styles.Sources;
            options.Images = Images.Sources;
            options.Fonts = Fonts.Sources;
            options.Media = Media.Sources;
            return options;
        }
    }

    public sealed class CspDirectiveBuilder
    {
        internal List<string> Sources { get; set; } = new List<string>();

        internal CspDirectiveBuilder() { }

        public CspDirectiveBuilder AllowSelf()
        {
            return Allow("'self'");
        }

        public CspDirectiveBuilder AllowNone()
        {
            return Allow("'none'");
        }

        public CspDirectiveBuilder AllowAny()
        {
            return Allow("*");
        }

        /// <summary>
        /// Sources are appended in call order without de-duplication. Scripts.AllowSelf().Allow(x)
        /// gives ['self', x], and calling AllowSelf twice stores 'self' twice.
        /// </summary>
        public CspDirectiveBuilder Allow(string source)
        {
            Sources.Add(source);
            return this;
        }
    }

    public static class CspMiddlewareExtensions
    {
        public static IApplicationBuilder UseCsp(this IApplicationBuilder app, Action<CspOptionsBuilder> builder)
        {
            var cspBuilder = new CspOptionsBuilder();
            builder(cspBuilder);
            var cspOptions = cspBuilder.Build();
            return app.UseMiddleware<CspMiddleware>(cspOptions);
        }
    }
}
