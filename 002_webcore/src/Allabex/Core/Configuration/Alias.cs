namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Псевдоним таблицы данных объекта: имя таблицы и её ключевое поле.
    /// </summary>
    public class Alias
    {
        /// <summary>
        /// Имя псевдонима (имя таблицы данных).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Ключевое поле таблицы.
        /// </summary>
        public string KeyField { get; set; }
    }
}
