/*
 * Builds CSS rules that embed icon and image resources as base64 data URIs under classes named
 * ".ks-icon-" plus a short lower-cased name. GetStyles first passes every key of the
 * ResourceProvider mapping to AddStyle, then each embedded resource whose name holds "icons" or
 * "images". Both passes fill one dictionary keyed by short name. AddStyle derives that name by
 * stripping the extension, the resource prefixes and a "flat." segment, then loads the image and
 * writes its rule.
 */
using System.Collections.Specialized;

namespace web_core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Allabex.Core.ResourceProvider;
    using System.Linq;

    public static class CssBuilder
    {
        private static void AddStyle(Dictionary<string, string> styles, string imgName, bool fullname)
        {
            bool isFlat = false;
            StringDictionary mapping = ResourceProvider.GetMapping();
            // The mapped value, when the mapping has one, is what gets loaded; the class name is
            // still derived from imgName itself.
            string key = mapping != null && mapping.ContainsKey(imgName) ? mapping[imgName] : imgName;

            string ext = Path.GetExtension(imgName);
            if (!string.IsNullOrWhiteSpace(ext))
            {
                // Replace removes every occurrence of the extension text, not just the trailing
                // one.
                imgName = imgName.Replace(ext, "");
            }

            imgName = imgName.Replace("Allabex.Core.Resources.icons.", "").Replace("Allabex.Core.Resources.images.", "");

            // Example: "Allabex.Core.Resources.icons.flat.save.png" becomes "save" with isFlat
            // set, giving class ".ks-icon-save".
            if (imgName.Contains("flat."))
            {
                imgName = imgName.Replace("flat.", "");
                isFlat = true;
            }

            if (string.IsNullOrEmpty(imgName)) return;
            var image = ResourceProvider.LoadImage(key, fullname);
            if (image == null) return;
            imgName = imgName.ToLower();

            // Without the flat flag the first image to claim a name keeps it; a flat image
            // overrides whatever is stored.
            if (!isFlat && styles.ContainsKey(imgName))
            {
                return;
            }

            if (isFlat && styles.ContainsKey(imgName))
            {
                styles.Remove(imgName);
            }

            using (var stream = new MemoryStream())
            {
                image.Save(stream, image.RawFormat);
                // The MIME subtype is the extension without its dot, or "png" when there is none;
                // the fourth format argument is empty.
                var css = string.Format(".ks-icon-{0} {{background-image: url('data:image/{2};base64,{1}') !important; background-repeat:no-repeat;{3}}}",
                    imgName, Convert.ToBase64String(stream.ToArray()), string.IsNullOrWhiteSpace(ext) ? "png" : ext.Remove(0, 1), "");

                styles.Add(imgName, css);
            }
        }

        public static IEnumerable<string> GetStyles()
        {
            var styles = new Dictionary<string, string>();

            StringDictionary mapping = ResourceProvider.GetMapping();
            foreach (string key in mapping.Keys)
            {
                AddStyle(styles, key, false);
            }

            Dictionary<string, System.Reflection.Assembly> images = ResourceProvider.GetImages();
            foreach (KeyValuePair<string, System.Reflection.Assembly> kvm in images)
            {
                string key = kvm.Key;
                if (!key.Contains("icons") && !key.Contains("images"))
                    continue;

                // Names ending in ico or svg, in any letter case, get no rule.
                if (key.EndsWith("ico", StringComparison.InvariantCultureIgnoreCase) || key.EndsWith("svg", StringComparison.InvariantCultureIgnoreCase))
                    continue;

                AddStyle(styles, key, true);
            }

            return styles.Select(x => x.Value ?? "");
        }
    }
}
