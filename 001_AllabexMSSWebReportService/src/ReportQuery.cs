using System;
using System.Runtime.Serialization;
using Allabex.Core.Logging;

namespace Allabex.MSS.Web.ReportService
{
    /// <summary>
    /// Входные параметры после генерации хранимой процедуры
    /// </summary>
    public class IncomingParameters
    {
        /// <summary>
        /// Тип отображения данных
        /// 0 - плоский с суммированием по коду
        /// 2 - с распределением значений по типам
        /// остальные - иерархический
        /// </summary>
        [DataMember]
        public int ModifyType { get; set; }
        /// <summary>
        /// Колонка, по которой идпет группировка
        /// </summary>
        [DataMember]
        public string GroupedColumn { get; set; }
        /// <summary>
        /// Колонка с названием в результате
        /// </summary>
        [DataMember]
        public string NameColumn { get; set; }
        /// <summary>
        /// Колонки с кодами для иерархии
        /// </summary>
        [DataMember]
        public string[] TreeColumns { get; set; }
        /// <summary>
        /// Колонки иерархии прошлого года
        /// </summary>
        [DataMember]
        public string[] LastYearTreeColumns { get; set; }
        /// <summary>
        /// Колонка для распределения данных
        /// </summary>
        [DataMember]
        public string ValuesTypeColumn { get; set; }
        /// <summary>
        /// Колонки с числовыми значениями для отображения
        /// </summary>
        [DataMember]
        public string[] ValuesColumns { get; set; }
        /// <summary>
        /// Колонки со строковыми значениями для отображения
        /// </summary>
        [DataMember]
        public string[] StringsColumns { get; set; }
    }
    
    public class ReportQuery
    {
        /// <summary>
        /// Входные параметры после генерации хранимой процедуры
        /// </summary>
        [DataMember]
        public IncomingParameters incomingParameters { get; set; }

        private String _beginPeriod;
        private String _endPeriod;

        /// <summary>
        /// КБП
        /// </summary>
        [DataMember(Name = "kbp")]
        public string kbp { get; set; }

        /// <summary>
        /// Параметры для запроса хранимой процедуры
        /// </summary>
        [DataMember]
        public string cParams { get; set; }
        
        /// <summary>
        /// Параметры печати
        /// </summary>
        public ReportGenerateMode printData { get; set; }

        /// <summary>
        /// Код отчета
        /// </summary>
        [DataMember]
        public string reportCode { get; set; }

        /// <summary>
        /// Тип отчета
        /// </summary>
        [DataMember]
        public string reportType { get; set; }

        /// <summary>
        /// Период начала
        /// </summary>
        [DataMember]
        public String beginPeriod
        {
            get => _beginPeriod;
            set
            {
                try
                {
                    // Dates are normalised on assignment; on a parse failure the error is logged
                    // and the old value stays, so a bad date is silently ignored.
                    _beginPeriod = !String.IsNullOrEmpty(value) ? Utils.ParseDate(value) : null;
                }
                catch (Exception exc)
                {
                    Loggers.Main.Error("Неверный формат даты начала " + value, exc);
                }
            }
        }

        /// <summary>
        /// Период окончания
        /// </summary>
        [DataMember]
        public String endPeriod
        {
            get => _endPeriod;
            set
            {
                try
                {
                    // Unlike beginPeriod, an empty string is still parsed here and may fail into
                    // the log.
                    _endPeriod = value != null ? Utils.ParseDate(value) : null;
                }
                catch (Exception exc)
                {
                    Loggers.Main.Error("Неверный формат даты окончания " + value, exc);
                }
            }
        }
    }
}
