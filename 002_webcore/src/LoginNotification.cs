using System;
using System.Text.RegularExpressions;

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
                // Whole script and style blocks are removed first, then every quoted javascript:
                // value is replaced with an empty quoted string. A match needs both the opening
                // and the closing tag.
                if (value != null)
                {
                    Regex regex = new Regex(@"(\<script(.+?)\</script\>)|(\<style(.+?)\</style\>)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    _html = regex.Replace(value, "");
                    
                    Regex r2 = new Regex(@"(""|')javascript:(.+?)(""|')", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    _html = r2.Replace(_html, "\"\"");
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
