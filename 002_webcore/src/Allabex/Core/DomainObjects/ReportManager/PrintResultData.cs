using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Allabex.Core.DomainObjects.ReportManager
{
    /// <summary>
    /// Результат задания на печать: состояние, входные параметры задания и полученные результаты.
    /// </summary>
    public class PrintResultData
    {
        /// <summary>
        /// Состояние задания.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Параметры, с которыми выполнялось задание.
        /// </summary>
        public ReportTaskParameters InputParams { get; set; }

        /// <summary>
        /// Результаты задания.
        /// </summary>
        public PrintResultOutputParams OutputParams { get; set; }
    }

    /// <summary>
    /// Входные параметры задания на печать.
    /// </summary>
    public class ReportTaskParameters
    {
        public string ObjectCode { get; set; }

        public bool IsSavedReport { get; set; }

        public bool IsSavePrim { get; set; }

        public string Viewer { get; set; }

        public int? SvodReportLink { get; set; }

        public int? VariantLink { get; set; }

        public string DocumentCode { get; set; }

        public string SqueryCode { get; set; }

        public string ReportCode { get; set; }

        public string VariantName { get; set; }

        public string FileName { get; set; }

        public string DocumentName { get; set; }

        /// <summary>
        /// Идентификатор задания.
        /// </summary>
        public Guid TaskId { get; set; }
    }

    /// <summary>
    /// Результаты задания на печать: файлы, книги отчёта, протокол и данные.
    /// </summary>
    public class PrintResultOutputParams
    {
        /// <summary>
        /// Полученные файлы (пути; пути с префиксом UPLOADS — в хранилище загрузок).
        /// </summary>
        public List<string> ResultFiles { get; set; }

        /// <summary>
        /// Файлы для сохранения в архив.
        /// </summary>
        public List<FileInfoCorrBcorr> ResultFilesForSave { get; set; }

        /// <summary>
        /// Протокол выполнения (текст).
        /// </summary>
        public StringBuilder ResultProtocol { get; set; }

        /// <summary>
        /// Протокол в виде HTML.
        /// </summary>
        public HtmlResult HtmlResult { get; set; }

        /// <summary>
        /// Книги отчёта для открытия в клиенте.
        /// </summary>
        public List<ReportBook> ResultReportBooksSimple { get; set; }

        /// <summary>
        /// Книги отчёта со всем содержимым.
        /// </summary>
        public List<ReportBook> ResultReportBooks { get; set; }

        /// <summary>
        /// Данные отчёта.
        /// </summary>
        public DataSet Data { get; set; }

        /// <summary>
        /// Ошибка получения данных.
        /// </summary>
        public string DataErrorMessage { get; set; }

        /// <summary>
        /// Код результата задания.
        /// </summary>
        public int ResultStatus { get; set; }

        /// <summary>
        /// Значения переменных настройки отчёта.
        /// </summary>
        public Dictionary<string, string> NastrVariables { get; set; }

        /// <summary>
        /// Код ошибки задания.
        /// </summary>
        public string ErrorTaskCode { get; set; }
    }

    /// <summary>
    /// Книга отчёта: файл, в который она сохранена.
    /// </summary>
    public class ReportBook
    {
        public string RealFileName { get; set; }
    }
}
