using System;
using System.Text.RegularExpressions;
using Ganss.Xss;

namespace web_core
{
    /// <summary>
    /// Login notice that is shown between dateBegin and dateEnd.
    /// </summary>
    public class LoginNotification
    {
        public DateTime dateBegin { get; set; }

        public DateTime dateEnd { get; set; }
		
		private string _html { get; set; }
		
		public string html {
            get
            {
                return _html;
            }
            set
            {
                // The HTML sanitizer keeps only allowed tags, attributes and URL schemes: script
                // and style blocks, event handlers and javascript: links are removed, the
                // formatting stays.
                if (value != null)
                {
                    _html = new HtmlSanitizer().Sanitize(value);
                }
                else
                {
                    // Null is stored as it is.
                    _html = value;
                }
            }
        }

        public string type { get; set; }

    }
}
