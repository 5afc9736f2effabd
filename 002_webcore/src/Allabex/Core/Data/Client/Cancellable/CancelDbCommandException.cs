using System;

namespace Allabex.Core.Data.Client.Cancellable
{
    /// <summary>
    /// Команда базы данных прервана по отмене вызова. Не наследует
    /// <see cref="OperationCanceledException"/>: вызывающий код перехватывает оба типа отдельно.
    /// </summary>
    public class CancelDbCommandException : Exception
    {
        public CancelDbCommandException(Exception innerException)
            : base("Команда базы данных отменена.", innerException)
        {
        }
    }
}
