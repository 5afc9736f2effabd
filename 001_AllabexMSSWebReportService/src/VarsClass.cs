using System.Configuration;
using System.Linq;

namespace Allabex.MSS.Web.ReportService
{
    /// <summary>
    /// Класс, содержащий все необходимые переменные
    /// </summary>
    public class VarsClass
    {
        /// <summary>
        /// Строка подключения к базе данных
        /// (пока пускай будет основной)
        /// </summary>
        public static string ConnectionString
        {
            // Built on every read from the static Base fields, so ApplyConnectionSettings must run
            // first; until then each part is null and the pieces are empty.
            get
            {
                return @"server = " + Base.Server
                       + "; uid = " + Base.User
                       + "; pwd = " + Base.Password
                       + "; database = " + Base.DataBase
                       + "; Pooling = false; Connect Timeout=90; Application name=report_service; Connection Lifetime=600; Trusted_Connection=false";
            }
        }

        /// <summary>
        /// A missing "database_{year}" app setting falls back to ConnectionString; when the key
        /// exists its value names the database, with the server and credentials of the Base fields.
        /// </summary>
        public static string ConnectionStringForYear(int year)
        {
            var dbSettingsKey = $"database_{year}";
            
            if (ConfigurationManager.AppSettings.AllKeys.All(item => item != dbSettingsKey))
                return ConnectionString;

            var database = ConfigurationManager.AppSettings[dbSettingsKey];
            
            return @"server = " + Base.Server
                   + "; uid = " + Base.User
                   + "; pwd = " + Base.Password
                   + "; database = " + database
                   + "; Pooling = false; Connect Timeout=90; Application name=report_service; Connection Lifetime=600; Trusted_Connection=false";
        }
    }
}
