namespace Allabex.Webservice.Lib
{
    /// <summary>
    /// Учётная запись, в которую вошёл пользователь внешней системы входа (ЕСИА).
    /// </summary>
    public class AccountDescription
    {
        /// <summary>
        /// Логин учётной записи базы данных, сопоставленной пользователю.
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        /// Имя пользователя во внешней системе.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Примечание; EsiaService хранит в нём ключ, под которым запись лежит в кэше.
        /// </summary>
        public string Note { get; set; }
    }
}
