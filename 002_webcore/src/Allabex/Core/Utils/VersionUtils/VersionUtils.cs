using System.Diagnostics;
using System.Reflection;

namespace Allabex.Core.Utils.VersionUtils
{
    public static class VersionUtils
    {
        /// <summary>
        /// Файловая версия сборки (AssemblyFileVersion), а при её отсутствии — версия сборки.
        /// </summary>
        public static string GetAssemblyFileVersion(Assembly assembly)
        {
            var attribute = assembly?.GetCustomAttribute<AssemblyFileVersionAttribute>();
            return attribute?.Version ?? assembly?.GetName().Version?.ToString() ?? FileVersionInfo.GetVersionInfo(typeof(VersionUtils).Assembly.Location).FileVersion;
        }
    }
}
