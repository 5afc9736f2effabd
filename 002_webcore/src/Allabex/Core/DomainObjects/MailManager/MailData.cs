using System;
using System.Collections.Generic;

namespace Allabex.Core.DomainObjects.MailManager
{
    /// <summary>
    /// Письмо внутренней почты.
    /// </summary>
    public class MailData
    {
        /// <summary>
        /// Идентификатор письма; -1 — новое.
        /// </summary>
        public int ID { get; set; } = -1;

        public MailType Type { get; set; }

        public MailState State { get; set; }

        public DateTime Date { get; set; }

        public string Theme { get; set; }

        /// <summary>
        /// Тело письма (HTML).
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Тело письма текстом.
        /// </summary>
        public string TextBody { get; set; }

        /// <summary>
        /// Идентификатор отправителя.
        /// </summary>
        public int From { get; set; }

        public string FromName { get; set; }

        /// <summary>
        /// Получатели: идентификатор участника (отрицательный — группы) -> [логин, имя].
        /// </summary>
        public Dictionary<int, string[]> SendTo { get; set; } = new Dictionary<int, string[]>();

        /// <summary>
        /// Получатели текстом (имена через запятую).
        /// </summary>
        public string SendToText { get; set; }

        /// <summary>
        /// Исходящее письмо текущего участника.
        /// </summary>
        public bool Outgoing { get; set; }

        public bool IsRead { get; set; }

        public bool IsDraft { get; set; }

        /// <summary>
        /// Папка получателя: 0 — входящие, 1 — сохранённые.
        /// </summary>
        public int Folder { get; set; }

        /// <summary>
        /// Ремарка получателя.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Подпись письма.
        /// </summary>
        public string Sign { get; set; }

        public int FilesCount { get; set; }

        public List<MailAttachment> Attachments { get; set; } = new List<MailAttachment>();

        public List<MailRelatedDocument> RelatedDocuments { get; set; } = new List<MailRelatedDocument>();

        /// <summary>
        /// Файлы на диске, которые при отправке становятся вложениями.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<string> Files { get; set; } = new List<string>();
    }
}
