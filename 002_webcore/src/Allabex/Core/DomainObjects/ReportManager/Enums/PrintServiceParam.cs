using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Core.DomainObjects.ReportManager.Enums
{
    /// <summary>
    /// Параметры задания на печать: вид задания, источник данных, параметры документа и данные
    /// для импорта.
    /// </summary>
    public class PrintServiceParam
    {
        public PrintServiceParam(PrintTypeEnum printType, DataSource dataSource)
        {
            PrintType = printType;
            DataSource = dataSource;
        }

        /// <summary>
        /// Вид задания.
        /// </summary>
        public PrintTypeEnum PrintType { get; set; }

        /// <summary>
        /// Источник данных, для которого выполняется задание.
        /// </summary>
        public DataSource DataSource { get; set; }

        /// <summary>
        /// Печатаемый документ и аргументы задания.
        /// </summary>
        public PrintOutcome PrintOutcome { get; set; } = new PrintOutcome();

        /// <summary>
        /// Локальная папка, куда кладутся результаты задания.
        /// </summary>
        public string PathLocalBase { get; set; }

        /// <summary>
        /// Данные, передаваемые заданию импорта.
        /// </summary>
        public List<object> Data { get; set; }
    }

    /// <summary>
    /// Печатаемый документ: аргументы задания.
    /// </summary>
    public class PrintOutcome
    {
        public PrintTaskArguments TaskArguments { get; set; } = new PrintTaskArguments();
    }

    /// <summary>
    /// Аргументы задания на печать.
    /// </summary>
    public class PrintTaskArguments
    {
        public ReportBaseParameters ReportBaseParameters { get; set; } = new ReportBaseParameters();
    }

    /// <summary>
    /// Основные параметры отчёта: имя документа и папка для результатов.
    /// </summary>
    public class ReportBaseParameters
    {
        public string DocumentName { get; set; }

        public string OutputDir { get; set; }
    }
}
