using System;
using System.IO;
using DevExpress.AspNetCore.RichEdit;
using DevExpress.AspNetCore.Spreadsheet;
using DevExpress.AspNetCore.Office;
using DevExpress.XtraRichEdit;
using DevExpress.Spreadsheet;
using Allabex.Core.Utils;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace web_core.Models {

    public static class SpreadsheetUtils {

        /// <summary>
        /// This enum names the two editor kinds that this class configures.
        /// </summary>
        public enum ViewType { Spreadsheet, RichEdit }


        /// <summary>
        /// This builds the word-processor editor. Content comes from a file at Path, from Text, or
        /// from both, and the ribbon depends on Mode.
        /// </summary>
        public static IHtmlContent CreateRicheditSettings(this IHtmlHelper helper, RazorViewRendererParams razorViewRendererParams) {

            var name = "richedit1";

            // Rsa is used as a URL prefix, so it must end with a separator. For example, "/app/"
            // gives "/app/DevExpress/DxRicheditExport".
            var exportUrl = razorViewRendererParams.Rsa + "DevExpress/DxRicheditExport";

            var richbuilder = new RichEditBuilder(helper);

            // Read-only is set before loading, so View mode shows the document without editing.
            if (razorViewRendererParams.Mode == ReportEditMode.View)
                richbuilder.ReadOnly(true);

            if (!String.IsNullOrEmpty(razorViewRendererParams.Path))
            {
                // A path that does not exist is skipped silently, and the editor opens without a
                // file document.
                if (File.Exists(razorViewRendererParams.Path)) 
                {
                    using (RichEditDocumentServer wordProcessor = new RichEditDocumentServer())
                    {
                        wordProcessor.LoadDocument(razorViewRendererParams.Path);
                        // The file is loaded through the document server and handed to the editor
                        // as UTF-8 RTF. The browser editor then gets one format whatever the file
                        // type on disk. The text is read here, since the callback runs after the
                        // server is disposed.
                        var rtfText = wordProcessor.RtfText;
                        richbuilder.Open(() => System.Text.Encoding.UTF8.GetBytes(rtfText), DevExpress.AspNetCore.RichEdit.DocumentFormat.Rtf);

                    }
                }
            }
            // This runs after the file branch, so when both Path and Text are set, Text is the
            // last document passed to Open.
            if (!String.IsNullOrEmpty(razorViewRendererParams.Text)) 
            {
                var format = DevExpress.AspNetCore.RichEdit.DocumentFormat.PlainText;
                // Only text that begins exactly with "{\rtf" is opened as RTF. Anything else,
                // including RTF with leading whitespace or a different letter case, is opened as
                // plain text.
                if (razorViewRendererParams.Text.StartsWith("{\\rtf")) 
                {
                    format = DevExpress.AspNetCore.RichEdit.DocumentFormat.Rtf;
                }
                richbuilder.Open(() => System.Text.Encoding.UTF8.GetBytes(razorViewRendererParams.Text), format);
            }

            richbuilder.Ribbon(ribbon => ribbon.Visible(true).ActiveTabIndex(0)
                .ContextTabCategories(categories => {
                    // The default context tab categories are cleared so that only the tabs added
                    // below appear.
                    categories.Clear();
                }).Tabs(tabs => {
                    // The default tabs are removed, so the ribbon order is exactly the order of
                    // the Add calls that follow.
                    tabs.Clear();
                    tabs.Add("Главная").Items(items => {
                        // The save, export and print buttons go first, into the tab at index 0,
                        // which ActiveTabIndex(0) makes the initially open tab.
                        SpreadsheetUtils.GetRichButtons(items, razorViewRendererParams.Mode, razorViewRendererParams.IsTemplateManager, razorViewRendererParams.IsStandalone);
                    });
                    // In View mode the editor is read-only, so the editing tabs are left out and
                    // only the first tab remains.
                    if (razorViewRendererParams.Mode != ReportEditMode.View) {
                        tabs.AddHomeTab().Title("Вставка").Items(items => {
                            items.Clear();
                            items.AddUndoItem()                             // Add the standard undo button.                                       
                                 .Icon("dx-ribbon-ks-button ks-icon-undo");  // Set the custom ribbon item icon.                             
                            items.AddRedoItem()                             // Add the standard redo button.
                                 .Icon("dx-ribbon-ks-button ks-icon-redo");  // Set the custom ribbon item icon.
                            items.AddCopyItem()                             // Add the standard copy button.
                                 .Icon("dx-ribbon-ks-button ks-icon-copy")   // Set the custom ribbon item icon.
                                 .BeginGroup(true);                          // Create a group.                     
                            items.AddCutItem()                              // Add the standard cut button.  
                                 .Icon("dx-ribbon-ks-button ks-icon-cut")    // Set the custom ribbon item icon.   
                                 .BeginGroup(false);                         // Do not create a group. 
                            items.AddPasteItem()                            // Add the standard paste button.
                                 .Icon("dx-ribbon-ks-button ks-icon-paste"); // Set the custom ribbon item icon.
                        });
                        tabs.AddPageLayoutTab();
                        tabs.AddReferencesTab();
                        tabs.AddTableDesignContextTab();
                        tabs.AddTableLayoutContextTab();
                        tabs.AddFloatingObjectsContextTab();
                        tabs.AddViewTab();
                    }
                }))
                .OnCustomCommandExecuted("function(s, e) { window._RICHEDIT_MANAGER.onCustomCommandExecuted(s, e); }")
            ;
            // The save handler is a JavaScript expression run in the browser and must match the
            // global _RICHEDIT_MANAGER on the page.
            richbuilder.OnSaving("window._RICHEDIT_MANAGER.onRichEditSave()");

            richbuilder.ExportUrl(exportUrl);
                
            // The client-side name "richedit1" identifies this control in page script.
            richbuilder.Name(name);

            // With the confirmation disabled, leaving the page with unsaved changes gives no
            // browser prompt.
            richbuilder.ConfirmOnLosingChanges(confirm => confirm.Enabled(false));
            richbuilder.Width("100%");
            richbuilder.Height("100%");

            return richbuilder;
        }

        /// <summary>
        /// This builds the spreadsheet editor. The ribbon and read-only state depend on Mode, and
        /// the workbook is opened when one is supplied.
        /// </summary>
        public static IHtmlContent CreateSpreadsheetSettings(this IHtmlHelper helper, RazorViewRendererParams razorViewRendererParams) {
            // Rsa is used the same way here. For example, "/app/" gives
            // "/app/DevExpress/DxDocRequest".
            var handlerUrl = razorViewRendererParams.Rsa + "DevExpress/DxDocRequest";

            var spreadsheetbuilder = new SpreadsheetBuilder(helper);
            
            // The client-side name "spreadsheet1" identifies this control in page script.
            spreadsheetbuilder.Name("spreadsheet1");

            spreadsheetbuilder.DocumentRequestHandlerUrl(handlerUrl);
            spreadsheetbuilder.ShowSheetTabs(true);
            spreadsheetbuilder.Width("100%");
            spreadsheetbuilder.Height("100%");
            // With the confirmation disabled, unsaved spreadsheet changes are lost without a
            // prompt when the page is left.
            spreadsheetbuilder.ConfirmOnLosingChanges(confirm => confirm.Enabled(false));
            //Настраивает внешний вид лент.
            spreadsheetbuilder.Ribbon(ribbon => ribbon.Visible(true).ActiveTabIndex(0).Tabs(tabs => {
                // As in the rich editor, the default tabs are cleared so the first tab added
                // becomes index 0, the active tab.
                tabs.Clear();
                //Добавляет вкладку «Главная».

                tabs.Add().Title("Главная").Items(items => {
                    // Both save flags are passed to GetButtons, which uses them to decide between
                    // saving to the server and downloading, and whether to show the saved-reports
                    // button.
                    SpreadsheetUtils.GetButtons(items, razorViewRendererParams.Mode, razorViewRendererParams.IsTemplateManager, razorViewRendererParams.IsStandalone, razorViewRendererParams.UseSaveReports, razorViewRendererParams.UseSavePrim);

                });

                //Добавление доп. кнопок
                if (razorViewRendererParams.Mode != ReportEditMode.View)
                {
                    tabs.AddHomeTab() //Добавление кнопок, принятых по умолчанию для домашней вкладки.
                        .Title("Вставка")//Изменяет заголовок домашней вкладки.
                        .Items(items =>
                        {
                            items.Clear();//Удаляет кнопки, принятые по умолчанию, которые найдены на домашней вкладке.
                            items.AddUndoItem()// Добавляет стандартную кнопку undo.
                                .Icon("dx-ribbon-ks-button ks-icon-undo");//Устанавливает настраиваемый значок элемента ленты;

                            items.AddRedoItem()// Добавляет стандартную кнопку redo.
                                .Icon("dx-ribbon-ks-button ks-icon-redo");//Устанавливает настраиваемый значок элемента ленты;

                            items.AddCopyItem()// Добавляет стандартную кнопку copy.
                                .Icon("dx-ribbon-ks-button ks-icon-copy")//Устанавливает настраиваемый значок элемента ленты;
                                .BeginGroup(true);//Создает новую группу.

                            items.AddCutItem()// Добавляет стандартную кнопку cut.
                                .Icon("dx-ribbon-ks-button ks-icon-cut")//Устанавливает настраиваемый значок элемента ленты;
                                .BeginGroup(false);//Не создает новую группу.

                            items.AddPasteItem()// Добавляет стандартную кнопку paste.
                                .Icon("dx-ribbon-ks-button ks-icon-paste");//Устанавливает настраиваемый значок элемента ленты;
                        });


                    // The formulas, data, review and view tabs are added only outside View mode,
                    // in this order after the insert tab.
                    tabs.AddFormulasTab();

                    tabs.AddDataTab();
                    // Добавляет стандартные вкладки рецензирования и видов.
                    tabs.AddReviewTab();
                    tabs.AddViewTab();
                    
                }
            }));
            //Задание функции обработчика для событий клиента.
            spreadsheetbuilder.ClientSideEvents(events =>
            {
                // The handlers are given as JavaScript source strings. The global
                // _SPREADSHEET_MANAGER object must exist on the page before the control
                // initializes.
                events.OnInit("function(s, e) { window._SPREADSHEET_MANAGER.onInit(s, e); }");
                // Every custom button defined in GetButtons arrives here. The client manager
                // dispatches on its CommandName, such as btnSaveOD, downloadpdf or protocol.
                events.OnCustomCommandExecuted("function(s, e) { window._SPREADSHEET_MANAGER.onCustomCommandExecuted(s, e); }");
                events.OnPopupMenuShowing("function(s, e) { window._SPREADSHEET_MANAGER.onPopupMenuShowing(s, e); }");
            });
            //Открытие книги в режиме чтения

            if (razorViewRendererParams.Mode == ReportEditMode.View)
                spreadsheetbuilder.ReadOnly(true);

            // The workbook is serialized to XLSX only when the builder asks for content.
            // DocumentId is the key the spreadsheet uses for this document in requests to the
            // handler URL.
            if (razorViewRendererParams.WorkBook != null)
                 spreadsheetbuilder.Open(razorViewRendererParams.DocumentId, () => razorViewRendererParams.WorkBook.SaveDocument(DevExpress.Spreadsheet.DocumentFormat.Xlsx));

            return spreadsheetbuilder;
        }

        // заменяет часть свойств ленты, необходимых для редакторов документов
        public static void GetRichButtons(RichEditRibbonItemCollectionBuilder items, ReportEditMode mode, bool isTemplateManager, bool isStandalone)
        { 
            if (isStandalone)
            {
                // The rich editor uses the built-in new and open items here, unlike the
                // spreadsheet ribbon, which uses custom commands.
                items.AddNewDocumentItem()
                              .Text("Новый")
                              .ShowText(false)
                              .Icon("dx-ribbon-ks-button ks-icon-new");
                items.AddOpenDocumentItem()
                              .Text("Открыть")
                              .ShowText(false)
                              .Icon("dx-ribbon-ks-button ks-icon-open");
            }

            // Сохранение в ОД из электронной формы
            if (mode == ReportEditMode.Request)
                items.AddButton()
                     .Text("Сохранить")
                     .CommandName("btnSaveOD")
                     .ShowText(false)
                     .Icon("dx-ribbon-ks-button ks-icon-save_to_server");
            else
                items.AddDownloadDocumentItem()
                     .Text("Сохранить")
                     .ShowText(false)
                     .Icon("dx-ribbon-ks-button ks-icon-download_icon");
            // Сохранить в HTML
            items.AddButton()
                      .Text("Сохранить как HTML")
                      .CommandName("html")
                      .ShowText(false)
                      .Icon("dx-ribbon-ks-button ks-icon-ext-html");
            // Сохранить в PDF
            items.AddButton()
                      .Text("Сохранить как PDF")
                      .CommandName("pdf")
                      .ShowText(false)
                      .Icon("dx-ribbon-ks-button ks-icon-ext-pdf");

            // The built-in print item is always added, whatever the mode.
            items.AddPrintDocumentItem()
                          .ShowText(false)
                          .Icon("dx-ribbon-ks-button ks-icon-print");
        }

        // заменяет часть свойств ленты, необходимых для редакторов отчетов
        public static void GetButtons(SpreadsheetRibbonItemCollectionBuilder items, ReportEditMode mode, bool isTemplateManager, bool isStandalone, bool useSaveReports, bool useSavePrim)
        {
            // Новый (документ)
            if (isStandalone)
            {
                // These are custom commands rather than the built-in new and open items. Their
                // CommandName values reach the client through onCustomCommandExecuted and must
                // match the names handled there.
                items.AddButton()
                              .Text("Новый")
                              .CommandName("btnNew")
                              .ShowText(false)
                              .Icon("dx-ribbon-ks-button ks-icon-new");
                items.AddButton()
                              .Text("Открыть")
                              .CommandName("btnOpen")
                              .ShowText(false)
                              .Icon("dx-ribbon-ks-button ks-icon-open");

            }

            // Сохранить в ОД из электронной формы
            if (mode == ReportEditMode.Request | useSavePrim)
                items.AddButton()
                     .Text("Сохранить в ОД")
                     .CommandName("btnSaveOD")
                     .ShowText(false)
                     .Icon("dx-ribbon-ks-button ks-icon-save_to_server");
            else
                items.AddButton()
                     .Text("Сохранить")
                     .CommandName("download")
                     .ShowText(false)
                     .Icon("dx-ribbon-ks-button ks-icon-download_icon");
            // Сохранить в HTML
            items.AddButton()
                      .Text("Сохранить как HTML")
                      .CommandName("downloadhtml")
                      .ShowText(false)
                      .Icon("dx-ribbon-ks-button ks-icon-ext-html");
            // Сохранить в PDF
            items.AddButton()
                      .Text("Сохранить как PDF")
                      .CommandName("downloadpdf")
                      .ShowText(false)
                      .Icon("dx-ribbon-ks-button ks-icon-ext-pdf");

            // Only MakeExcelWithSaveModels adds extra buttons here. Every other mode falls through
            // to printing with nothing added.
            switch (mode)
            {
                case ReportEditMode.MakeExcelWithSaveModels:
                    // Сохранить с разбивкой (для создания новой модели)
                    items.AddButton()
                          .Text("Сохранение с разбивкой")
                          .CommandName("btnSaveBreak")
                          .ShowText(false)
                          .Icon("dx-ribbon-ks-button ks-icon-save_as_template");
                    // Сохранить отчет с данными для генерации на сервер
                    items.AddButton()
                          .Text("Сохранение на сервер")
                          .CommandName("btnSaveDataToServer")
                          .ShowText(false)
                          .Icon("dx-ribbon-ks-button ks-icon-save_to_server");
                    break;

                // This case adds no buttons, so it gives the same ribbon as any mode not listed in
                // the switch.
                case ReportEditMode.MakeModelCHIPSWithSave:
                    // Для загрузки с клиент-серверного варианта, из аналитик-сервера всегда автономный (без базы) и нельзя сохранить в ДО
                    break;
            }

            // Печать
            items.AddButton()
                      .Text("Печать")
                      .CommandName("btnPrint2")
                      .ShowText(false)
                      .Icon("dx-ribbon-ks-button ks-icon-print");

            // Протокол генерации
            if (!isTemplateManager && !isStandalone && 
                mode != ReportEditMode.View &&
                mode != ReportEditMode.Request &&
                mode != ReportEditMode.CreateSubmit) //протокол ещё не заполнен
            {
                // The protocol button appears only for a generated report opened outside the
                // template manager and standalone mode. It is hidden in View, Request and
                // CreateSubmit modes, where there is no generation protocol to show.
                items.AddButton()
                     .Text("Отобразить протокол генерации отчета")
                     .CommandName("protocol")
                     .ShowText(false)
                     .Icon("dx-ribbon-ks-button ks-icon-maket_protocol");
            }

            // Добавить в сохраненные отчеты
            if (useSaveReports) 
                items.AddButton()
                     .Text("Добавить в сохраненные отчеты")
                     .CommandName("btnAddToSavedReports")
                     .ShowText(false)
                     .Icon("dx-ribbon-ks-button ks-icon-add_to_saved_reports");
           
        }
    }
}
