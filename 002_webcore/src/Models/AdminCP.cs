using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ganss.Xss;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.MailManager;
using Allabex.LoginAttemptFilter;

namespace web_core.Models
{
    public class AdminCP
    {
        public class AccessToken
        {
            public string Key { get; set; }

            public DateTime ExpireAt { get; set; }

            /// <summary>
            /// A new token is a fresh GUID that expires one hour after creation, by local server
            /// time.
            /// </summary>
            public AccessToken()
            {
                Key = Guid.NewGuid().ToString();
                ExpireAt = DateTime.Now.AddHours(1);
            }

            /// <summary>
            /// Both the supplied key and the stored key must parse as GUIDs; a null or malformed
            /// key returns false rather than throwing.
            /// </summary>
            public bool IsValid(string key)
            {
                try
                {
                    Guid.Parse(key);
                    Guid.Parse(Key);

                    return key == Key && DateTime.Now < ExpireAt;
                }
                catch
                {
                    return false;
                }    
            }
        }

        public const string SESSION_STORAGE_ACCESS_TOKEN_KEY = "AdminKey";

        /// <summary>
        /// Loopback addresses are always allowed, and so is every address when the allowed-IP
        /// setting is empty.
        /// </summary>
        public static bool IsAllowIP(string ipAddress)
        {
            var ip = ipAddress;
            if (ip == "127.0.0.1" || ip == "::1")
                return true;

            var ipConfig = CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings["AdminCPAllowedIP"];
            if (string.IsNullOrEmpty(ipConfig))
                return true;

            ipConfig = ipConfig.Replace(';', ',');
            ipConfig = ipConfig.Replace(" ", "");
            var availableIp = ipConfig.Split(',');

            try
            {
                // An entry that makes the range check throw fails the whole check, and the address
                // is refused.
                return availableIp.Any(ipMask => Utils.IsInRange(ip, ipMask));
            }
            catch
            {
                // ignored
                return false;
            }
        }

        /// <summary>
        /// "%app%" expands to the parent of the startup folder, and the resolved path must lie
        /// inside that folder.
        /// </summary>
        public static void ValidateNotificationsFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new Exception("Путь не может быть пустым!");
            }

            var rootDir = Directory.GetParent(ApplicationContext.Current.StartupPath).FullName;
            var fullPath = filePath.Replace("%app%", rootDir);
            fullPath = Path.GetFullPath(fullPath);
            // Resolving the full path first collapses ".." segments before the folder check; the
            // folder is matched with its separator, so a sibling folder with a longer name is outside.
            var isInsideRoot = fullPath.StartsWith(rootDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            if (!isInsideRoot)
            {
                throw new Exception("Некорректный путь");
            }
        }

        public static string GetNotificationsFullFilePath()
        {
            var filePath = CustomSettings<SystemSettings, PlatformConfigSection>.Config.WarningMessageFile;
            ValidateNotificationsFilePath(filePath);

            // The same expansion as in validation, so the returned path is the one that was
            // checked.
            return filePath.Replace("%app%", Directory.GetParent(ApplicationContext.Current.StartupPath).FullName);
        }

        public static void RemoveXSSFromNotifications(List<LoginNotification> notifications)
        {
            // The HTML sanitizer keeps only allowed tags, attributes and URL schemes: script and
            // style blocks, event handlers and script links go, the formatting stays.
            var sanitizer = new HtmlSanitizer();
            foreach (var notification in notifications)
            {
                notification.html = sanitizer.Sanitize(notification.html);
            }
        }

        /// <summary>
        /// Only rows of the Default mail type become login news, as CreateNews writes them and
        /// GetLoginNews shows them; the others in the first result table are skipped.
        /// </summary>
        public static List<LoginNews> ConvertMailOutcomeToNews(RelationalOutcome outcome)
        {
            var dataSet = outcome.Data;

            var news = new List<LoginNews>();

            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                var type = (MailType)Convert.ToInt32(row["TYPE"]);
                if (type != MailType.Default)
                    continue;
                var current = new LoginNews
                {
                    id = Convert.ToInt32(row["ID"]),
                    date = (DateTime)row["DATE"],
                    body = row["MSG"] as string,
                    theme = row["THEME"] as string,
                    state = (MailState)Convert.ToInt32(row["STATE"])
                };
                
                news.Add(current);
            }

            return news;
        }
    }
}
