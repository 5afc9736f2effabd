using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Spreadsheet;
using DevExpress.XtraRichEdit;
using Allabex.Core.Utils;
using Allabex.DXCellConvert;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace web_core.Models
{
    /// <summary>
    /// Параметры для вызова отображения RazorView
    /// </summary>
    public class RazorViewRendererParams
    {
        /// <summary>
        /// Публичный адрес Real
        /// </summary>
        public string Rsa { get; private set; }
        [DefaultValue(false)]
        /// <summary>
        /// Признак использования шаблонов отчета Сохраненных
        /// </summary>
        public bool UseSaveReports { get; set; }
        [DefaultValue(false)]
        /// <summary>
        /// Признак использования шаблонов Печатных форм
        /// </summary>
        public bool UseSavePrim { get; set; }
        [DefaultValue(false)]
        /// <summary>
        /// Признак открытия с помощью менеджера шаблонов
        /// </summary>
        public bool IsTemplateManager { get; set; }
        [DefaultValue(null)]
        /// <summary>
        /// Рабочая книга в случае Xls
        /// </summary>
        public Workbook WorkBook { get; set; }
        [DefaultValue(null)]
        /// <summary>
        /// Содержимое элемента Rtf или Doc
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Путь к файлу
        /// </summary>
        public string Path { get; set; }
        [DefaultValue(false)]
        /// <summary>
        /// Признак вызова в режиме Создание нового документа
        /// </summary>
        public bool New { get; set; }
        [DefaultValue(false)]
        /// <summary>
        /// Признак вызова в автономном режиме (без вызова формы)
        /// </summary>
        public bool IsStandalone { get; set; }
        /// <summary>
        /// Клиенский идентификатор сессии
        /// </summary>
        public string ClientId { get; private set; }
        /// <summary>
        /// Идентификатор документа (= Новая сессия)
        /// </summary>
        public string DocumentId { get; private set; }
        [DefaultValue(ReportEditMode.AllowAll)]
        /// <summary>
        /// Режим редактирования документа
        /// </summary>
        public ReportEditMode Mode { get; set; } = ReportEditMode.AllowAll;
        /// <summary>
        /// Конструктор рендера с параметрами
        /// </summary>
        /// <param name="user">Данные пользователя, включая сессии</param>
        public RazorViewRendererParams(UserSession user)
        {
            // Each parameter set gets a fresh document id, so every rendering opens a new document
            // session.
            DocumentId = System.Guid.NewGuid().ToString();
            ClientId = user.ClientId;
            Rsa = user.RealServerAddress;
            New = false;
            IsStandalone = false;
            Text = null;
            IsTemplateManager = false;
            UseSaveReports = false;
            Mode = ReportEditMode.AllowAll;
        }
    }
    
    /// <summary>
    /// Рендерер представлений
    /// </summary>
    public class RazorViewRenderer : IRazorViewRenderer
    {
        private readonly ILogger<RazorViewRenderer> m_logger;
        private readonly IHttpContextAccessor m_httpContextAccessor;
        private readonly ITempDataProvider m_tempDataProvider;
        private readonly ICompositeViewEngine m_viewEngine;
        private readonly IModelMetadataProvider m_modelMetadataProvider;

        // форматы (расширения) файлов, обрабатываемых в браузерном представлении Spreadsheet
        private readonly string[] SPREADSHEET_FORMATS = {".xlsx", ".xls", ".xlt", ".xltx"};
        // форматы (расширения) файлов, обрабатываемых в браузерном представлении Richedit
        private readonly string[] RICHEDIT_FORMATS = {".rtf", ".txt", ".doc", ".docx"};
        // имя представления Spreadsheet
        private const string SPREADSHEET_VIEW = "SpreadsheetCore";
        // имя представления Richedit
        private const string RICHEDIT_VIEW = "RicheditCore";
        
        public RazorViewRenderer(ILogger<RazorViewRenderer> logger, ICompositeViewEngine viewEngine, IHttpContextAccessor httpContextAccessor, IModelMetadataProvider modelMetadataProvider
            , ITempDataProvider tempDataProvider)
        {
            m_logger = logger;
            m_viewEngine = viewEngine;
            m_httpContextAccessor = httpContextAccessor;
            m_modelMetadataProvider = modelMetadataProvider;
            m_tempDataProvider = tempDataProvider;
        }

        /// <summary>
        /// Рендерер по имени представления.
        /// </summary>
        /// <param name="viewName">Имя представления</param>
        /// <param name="parameters">Параметры представления</param>
        /// <returns></returns>
        public async Task<string> Render(string viewName, RazorViewRendererParams parameters)
        {
            // Outside an HTTP request there is no context to render with, so null is returned
            // instead of throwing.
            var httpContext = m_httpContextAccessor.HttpContext;
            if (httpContext == null)
            {
                return null;
            }
            using (var writer = new StringWriter())
            {
                var routeData = httpContext.GetRouteData();
                // An empty action descriptor is enough for the view engine to locate the view by
                // name.
                var actionDescriptor = new ControllerActionDescriptor();

                var ctx = new ControllerContext(new ActionContext(httpContext, routeData, actionDescriptor));

                // FindView is not checked for success; an unknown view name fails at
                // viewResult.View below.
                var viewResult = m_viewEngine.FindView(ctx, viewName, false);

                //Мы могли бы здесь модифицировать данные вьюшки если бы нам это потребовалось.
                ViewDataDictionary viewDictionary =
                    new ViewDataDictionary(m_modelMetadataProvider, new ModelStateDictionary());

                TempDataDictionary tempDictionary = new TempDataDictionary(httpContext, m_tempDataProvider);
                if (parameters != null)
                {
                    // The views read the parameters from TempData under the type name, not from
                    // the model.
                    tempDictionary.Add(nameof(RazorViewRendererParams),parameters);
                }
                var viewContext = new ViewContext(ctx, viewResult.View, viewDictionary, tempDictionary, writer, new HtmlHelperOptions());

                await viewResult.View.RenderAsync(viewContext);

                return writer.GetStringBuilder().ToString();
            }
        }
        /// <summary>
        /// Рендерер документа
        /// </summary>
        /// <param name="fileName">Имя файла без пути</param>
        /// <param name="renderParams">Параметры рендерера</param>
        /// <returns></returns>
        public async Task<string> RenderDocument(string fileName, RazorViewRendererParams renderParams)
        {
            var fi = new FileInfo(fileName);
            if (fi.Exists)
            {
                // Extensions are compared in lower case, so ".XLSX" is treated like ".xlsx".
                var extension = fi.Extension.ToLower();
                if (System.Array.IndexOf(SPREADSHEET_FORMATS, extension) >= 0)
                {
                    // The workbook is disposed when this block ends, so the view must finish
                    // rendering before the return completes.
                    using (var book = Helper.CreateWorkbook())
                    {
                        Helper.SetSystemStyle(book);
                        await book.LoadDocumentAsync(fi.FullName);
                        // The description shows the display name without the stored prefix; the
                        // full path goes into a custom property only on Unix.
                        book.DocumentProperties.Description = CorrectFileName(fi.Name);
                        if (Allabex.Core.Native.Cross.Platform.IsUnix)
                            book.DocumentProperties.Custom["primaryFileName"] = fi.FullName;

                        renderParams.WorkBook = book;
                        // A feedback report overrides any mode the caller set.
                        if (SqlParser.IsFeedBackReport(book))
                        {
                            renderParams.Mode = ReportEditMode.FeedBack;
                        }
                        return await Render(SPREADSHEET_VIEW, renderParams);
                    }
                }
                if (System.Array.IndexOf(RICHEDIT_FORMATS, extension) >= 0)
                {
                    using (var wordProcessor = new RichEditDocumentServer())
                    {
                        await wordProcessor.LoadDocumentAsync(fi.FullName);
                        // Every text format, including .txt and .docx, is handed to the view as
                        // RTF.
                        renderParams.Text = wordProcessor.RtfText;
                        return await Render(RICHEDIT_VIEW, renderParams);
                    }
                }
                // The file exists, but its extension matches neither list.
                throw new FileFormatException(new System.Uri(fi.FullName), "Неподдерживаемый формат файла для редактора");
            }
            throw new FileNotFoundException($"Файл {fi.Name} не найден");
        }

        private string CorrectFileName(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                var parts = fileName.Split("_");
                // A first part of exactly 32 characters is treated as a stored prefix and dropped.
                // Example: a 32-character id followed by "_report_2.xlsx" gives "report_2.xlsx". A
                // name without "_" is kept as it is.
                if (parts.Length >= 2 && parts[0].Length == 32)
                {
                    fileName = string.Join("_", parts.Skip(1));
                }
            }
            return fileName;
        }

        /// <summary>
        /// Рендерер для целой рабочей книги Excel
        /// </summary>
        /// <param name="renderParams">Параметры рендерера</param>
        /// <returns></returns>
        public async Task<string> RenderWorkbook(RazorViewRendererParams renderParams)
        {
            return await Render(SPREADSHEET_VIEW, renderParams);
        }
        /// <summary>
        /// Рендерер создания новой рабочей книги Excel
        /// </summary>
        /// <param name="user">Данные пользователя</param>
        /// <returns></returns>
        public async Task<string> RenderNewWorkbook(UserSession user)
        {
            // The new workbook only lives while this block runs, and the rendering happens inside
            // it.
            using (var workBook = Helper.CreateWorkbook())
            {
                Helper.SetSystemStyle(workBook);
                return await Render(SPREADSHEET_VIEW, new RazorViewRendererParams(user)
                {
                    Mode = ReportEditMode.SaveAs
                    , UseSaveReports = false
                    , IsTemplateManager = false
                    , WorkBook = workBook
                    , New = true, IsStandalone = true
                });
            }
        }
        /// <summary>
        /// Рендерер текста
        /// </summary>
        /// <param name="renderParams">Параметры рендерера</param>
        /// <returns></returns>
        public async Task<string> RenderText(RazorViewRendererParams renderParams)
        {
            return await Render(RICHEDIT_VIEW, renderParams);
        }
    }
}
