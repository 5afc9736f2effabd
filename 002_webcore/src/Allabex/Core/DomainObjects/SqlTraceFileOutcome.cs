namespace Allabex.Core.DomainObjects
{
    /// <summary>
    /// Серверная трассировка SQL и её файл.
    /// </summary>
    public class SqlTraceFileOutcome
    {
        /// <summary>
        /// Идентификатор трассировки на сервере.
        /// </summary>
        public int TraceId { get; set; }

        /// <summary>
        /// Файл трассировки на сервере.
        /// </summary>
        public string TracingFile { get; set; }
    }
}
