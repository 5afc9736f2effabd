using System;
using System.Collections.Generic;

namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        /// <summary>
        /// Данные для отправки
        /// </summary>
        [Serializable]
        public class EMailData
        {
            /// <summary>
            /// Электронный адрес
            /// </summary>
            public string EMail { get; set; }

            /// <summary>
            /// Тема
            /// </summary>
            public string Subject { get; set; }

            /// <summary>
            /// Сообщение
            /// </summary>
            public string Message { get; set; }
            
            /// <summary>
            /// Вложения
            /// </summary>
            public List<string> AttachmentFiles { get; set; }

            /// <summary>
            /// Имеются вложения
            /// </summary>
            public bool HasAttachmentFiles => AttachmentFiles != null && AttachmentFiles.Count > 0;

            /// <summary>
            /// Результат(блок) 
            /// </summary>
            public int Result { get; set; }
        }
    }
}
