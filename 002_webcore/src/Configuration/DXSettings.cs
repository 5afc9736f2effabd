using System;
using Allabex.Core.Configuration;

namespace web_core.Configuration
{

    /// <summary>
    /// Hibernation settings for spreadsheet documents; defaults keep hibernation off with a one
    /// hour idle timeout and one day disposal timeout.
    /// </summary>
    public class DXSettings {
        /// <summary>
        ///  Hibernation разрешён
        /// </summary>
        public bool EnableHibernation { get; set; } = false;
       
        /// <summary>
        /// Таймаут до гибернации документов (в неактивном состоянии) 
        /// </summary>
        public TimeSpan HibernateTimeout { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// Каждый час гибернированные документы в состоянии "X" переводятся в состояние "T"
        /// Таймаут до полной очистки гиберн данных для документов в состоянии "T" (полное удаление данных)
        /// </summary>
        public TimeSpan HibernatedDocumentsDisposeTimeout { get; set; } = TimeSpan.FromDays(1);
        
       /// <summary>
       /// Резерв на будущую задачу с асинхронным скриптом работы с д/б.
       /// Хотим гибернировать и сохранить в любом состояении в другую таблицу, чтобы вернуть пользователю его документы/отчеты в любом состоянии в любое время.
       /// </summary>
        public bool HibernateAllDocumentsOnApplicationEnd { get; set; } = false;
    }
}
