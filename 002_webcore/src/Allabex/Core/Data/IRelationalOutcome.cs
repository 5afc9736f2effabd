using System.Data;

namespace Allabex.Core.Data
{
    /// <summary>
    /// Результат операции в виде наборов строк.
    /// </summary>
    public interface IRelationalOutcome : IOutcome
    {
        /// <summary>
        /// Наборы строк результата.
        /// </summary>
        DataSet Data { get; }
    }
}
