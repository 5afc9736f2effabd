namespace Allabex.SMU.DomainObjects.ROI.DataLoader
{
    /// <summary>
    /// Итог загрузки данных из Росреестр Онлайн.
    /// </summary>
    public class RoiDataResult
    {
        /// <summary>
        /// Загрузка не выполнена.
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// Сообщение о том, почему загрузка не выполнена или ничего не нашла; пустое — загрузка удалась.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Число загруженных объектов.
        /// </summary>
        public int Count { get; set; }
    }
}
