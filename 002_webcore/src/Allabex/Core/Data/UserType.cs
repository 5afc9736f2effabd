namespace Allabex.Core.Data
{
    /// <summary>
    /// Вид пользователя базы данных.
    /// </summary>
    public enum UserType
    {
        /// <summary>
        /// Обычный пользователь своей базы данных.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Пользователь филиала: зарегистрирован в главной базе (<see cref="ConnectionSettings.MasterDatabase"/>).
        /// </summary>
        Branch = 1
    }
}
