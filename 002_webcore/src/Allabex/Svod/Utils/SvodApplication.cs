namespace Allabex.Svod.Utils
{
    /// <summary>
    /// Признаки приложения "Свод".
    /// </summary>
    public static class SvodApplication
    {
        /// <summary>
        /// Приложение запущено узлом WebNext.
        /// </summary>
        public static bool IsWebNext { get; set; }
    }
}
