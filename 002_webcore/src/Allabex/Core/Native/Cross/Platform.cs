using System;

namespace Allabex.Core.Native.Cross
{
    /// <summary>
    /// Сведения о платформе, на которой работает приложение.
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// Приложение работает не в Windows (Linux, macOS).
        /// </summary>
        public static bool IsUnix => !OperatingSystem.IsWindows();
    }
}
