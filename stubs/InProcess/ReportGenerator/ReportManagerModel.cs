// Stand-in for Allabex.Core.ReportGenerator.Models.ReportManagerModel, the platform's report generator,
// which builds report books and files with DevExpress's Office engine and cannot be had here. Only the
// members PrintService calls: both refuse, so a print job ends with its error stored on the task.
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainObjects.ReportManager;
using Allabex.Core.DomainObjects.ReportManager.Enums;

namespace Allabex.Core.ReportGenerator.Models
{
    /// <summary>
    /// Генератор отчётов (печать заданий) для источника данных модели.
    /// </summary>
    public class ReportManagerModel : BaseModel
    {
        private const string NOT_AVAILABLE_MESSAGE = "Генератор отчётов в эту сборку не входит: задание на печать не выполнено.";

        /// <summary>
        /// Выполняет задание на печать, сообщая ход в <paramref name="progress"/>.
        /// </summary>
        public Task<PrintResultData> PrintAsync(PrintServiceParam printServiceParam, IProgress<string> progress, CancellationToken cancellationToken)
        {
            throw new NotSupportedException(NOT_AVAILABLE_MESSAGE);
        }

        /// <summary>
        /// Скачивает файл результата из хранилища загрузок в папку и возвращает путь к нему.
        /// </summary>
        public Task<string> DownloadFileAsync(string file, string folder, CancellationToken cancellationToken)
        {
            throw new NotSupportedException(NOT_AVAILABLE_MESSAGE);
        }
    }
}
