using Allabex.Core.Configuration;

namespace web_core
{
    public static class AppStatus
    {
        public static bool UseLicensing()
        {
            return !IsDebug() || CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings.Get("UseLicensing", false);
        }

        public static bool IsDebug()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }
}
