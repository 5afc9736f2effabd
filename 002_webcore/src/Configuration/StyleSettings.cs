/*
 * Holds branding settings and turns them into HTML fragments for a page head. FavIconsOverride
 * writes one tag per configured MetaLink by joining the tags' ToString output with CRLF.
 * StyleOverride writes a style block whose CSS rules replace the login, disconnect-warning and
 * main-menu logo images. Both builders catch any exception and return an empty string instead.
 */
namespace web_core.Configuration {
    using System.Collections.Generic;
    using System.Reflection.Emit;
    using System.Text;

    public class StyleSettings {
        public List<MetaLink> FavIcons { get; set; }
        public string LoginLogo { get; set; }
        public string LoginLogoDisconnect { get; set; }
        public string MainMenuLogo { get; set; }
        public string LoaderLogo { get; set; }

        /// <summary>
        /// A null FavIcons list throws inside the loop and is caught, so the result is an empty
        /// string, which is also what an empty list gives.
        /// </summary>
        public string FavIconsOverride() {
            try {
                var builder = new StringBuilder();
                foreach (var element in FavIcons) {
                    // Each tag is written as it is, one per line; a brace in its attributes is kept.
                    builder.AppendFormat("{0}\r\n", element);
                }
                return builder.ToString();
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each logo property adds its CSS rule only when it is non-empty, and its value goes into
        /// url() unchanged. With no logo set, the output is just the opening and closing style
        /// tags.
        /// </summary>
        public string StyleOverride() {
            try {
                var builder = new StringBuilder();
                builder.AppendLine("<style>");

                if(!string.IsNullOrEmpty(LoginLogo)) {
                    builder.AppendLine(
                        "\r\n" +
                        ".login-logo {" +
                        "\r\n    background: transparent url('" + LoginLogo + "') no-repeat;" +
                        "\r\n    background-color: transparent !important;" +
                        "\r\n    background-position: left center;" +
                        "\r\n    background-position-x: 14px;" +
                        "\r\n}");
                }
                

                if(!string.IsNullOrEmpty(LoginLogoDisconnect)) {
                    builder.AppendLine(
                        "\r\n" +
                        ".ks-core-login-user-view-disconnectwarning__header-logo {" +
                        "\r\n    width: 100%;" +
                        "\r\n    height: 51px;" +
                        "\r\n    background-image: url('" + LoginLogoDisconnect + "')!important;" +
                        "\r\n    background-repeat: no-repeat;" +
                        "\r\n    background-position: 27px 0;" +
                        "\r\n}");
                }
                

                if(!string.IsNullOrEmpty(MainMenuLogo)) {
                    builder.AppendLine(
                        "\r\n" +
                        ".ks-budget-mainheader__menu-btn-icon{" +
                        "\r\n    display: inline-block;" +
                        "\r\n    background-image: url('" + MainMenuLogo + "')!important;" +
                        "\r\n    background-size: contain;" +
                        "\r\n    background-position: 50% 50%;" +
                        "\r\n    background-repeat: no-repeat;" +
                        "\r\n}");
                }
                

                builder.AppendLine("</style>");
                return builder.ToString();
            } catch {
                return string.Empty;
            }
        }
    }

    public class MetaLink {
        public string Tag { get; set; } = "link";
        public string Name { get; set; }
        public string Content { get; set; }

        public string Rel { get; set; }
        public string Type { get; set; }
        public string Sizes { get; set; }
        public string Href { get; set; }

        public string Color { get; set; }

        /// <summary>
        /// The tag name is compared case-insensitively with "meta", and a meta tag writes only name
        /// and content. Any other tag writes rel, type, sizes and href, leaving out each empty one
        /// but keeping its separating space, so Rel "icon" and Href "/f.ico" give &lt;link
        /// rel="icon"   href="/f.ico"&gt;. Color is not used here.
        /// </summary>
        public override string ToString() {
            if(Tag?.ToLower() == "meta") {
                return $"<{Tag} name=\"{Name}\" content=\"{Content}\">";
            }
            return $"<{Tag} " +
                $"{(!string.IsNullOrEmpty(Rel) ? $"rel=\"{Rel}\"" : "")} " +
                $"{(!string.IsNullOrEmpty(Type) ? $"type=\"{Type}\"" : "")} " +
                $"{(!string.IsNullOrEmpty(Sizes) ? $"sizes=\"{Sizes}\"" : "")} " +
                $"{(!string.IsNullOrEmpty(Href) ? $"href=\"{Href}\"" : "")}>";
        }
    }
}
