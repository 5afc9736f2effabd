namespace Allabex.Meta.DomainModels.API
{
    /// <summary>
    /// Ответ API из одного значения.
    /// </summary>
    /// <typeparam name="T">Тип значения.</typeparam>
    public class u<T>
    {
        public u(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Значение ответа.
        /// </summary>
        public T Value { get; }
    }
}
