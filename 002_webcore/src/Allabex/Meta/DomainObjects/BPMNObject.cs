using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Результат операции BPMN: наборы строк и текст ошибки (пусто — операция разрешена и выполнена).
    /// </summary>
    public class BPMNObject : RelationalOutcome
    {
        /// <summary>
        /// Текст ошибки; null или пусто — ошибки нет.
        /// </summary>
        public string Error { get; set; }
    }
}
