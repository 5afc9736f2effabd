using System.Collections.Generic;
using System.Linq;

namespace Allabex.SMEV.DomainModels.Tools
{
    /// <summary>
    /// Протокол операции обмена: заголовок, ошибки этого уровня и вложенные протоколы этапов.
    /// </summary>
    public class Protocol
    {
        public Protocol()
        {
        }

        public Protocol(string title)
        {
            Title = title;
        }

        /// <summary>
        /// Заголовок протокола (что проверялось или выполнялось).
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Ошибки этого уровня.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Протоколы этапов.
        /// </summary>
        public List<Protocol> InnerProtocols { get; } = new List<Protocol>();

        /// <summary>
        /// Есть ли ошибки на этом уровне или во вложенных протоколах.
        /// </summary>
        public bool HasErrors => Errors.Count > 0 || InnerProtocols.Any(inner => inner.HasErrors);

        /// <summary>
        /// Добавляет вложенный протокол этапа.
        /// </summary>
        public Protocol AddInner(string title)
        {
            var inner = new Protocol(title);
            InnerProtocols.Add(inner);
            return inner;
        }
    }
}
