/*
 * An MVC controller for user desktops that hands all persistence to the injected
 * DesktopGroupAdapter and reads the current user from the session that the base controller
 * supplies. Save and SaveChanges prepare incoming desktop data before the adapter stores it;
 * SaveChanges rewrites string cells that already carry their own single quotes. Background images
 * can come from a file in the user's desktop folder, or as bytes that LoadImage returns as a data
 * URI. Import and GetDesktop pass work to the Desktop helper and return errors as JSON instead of
 * throwing.
 */
namespace web_core.Controllers
{
    using Allabex.Core.Data;
    using Allabex.Core.DomainObjects;
    using Allabex.Core.DomainObjects.Desktop;
    using Allabex.Core.Extensions;
    using Allabex.Core.Serialization;
    using Allabex.Meta.DomainObjects;
    using Allabex.Meta.DomainObjects.Adapters;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using SkiaSharp;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    public class DesktopGroupController : BaseController<DesktopGroupController, DesktopGroupAdapter>
    {
        public DesktopGroupController(DesktopGroupAdapter outcomeAdapter, ILogger<DesktopGroupController> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage) { }

        /// <summary>
        /// The background is taken from the file bg_{Id}.jpg in the user's desktop folder, not
        /// decoded from the Base64 text; the text only has to be non-empty for that file to be
        /// used. The result is a two-element array tagged "DESKTOP".
        /// </summary>
        public async Task<object> Save(CancellationToken cancellationToken, DesktopGroupOutcome desktop, string navigatorCollapsed, string navigatorWidth)
        {
            if (desktop == null)
            {
                throw new Exception("Нет данных для сохранения");
            }

            if (!string.IsNullOrEmpty(desktop.BackgroundImageBase64))
            {
                var fileName = $"bg_{desktop.Id}.jpg";
                var phisicalPath = PathProvider.DesktopPathPhis(UserSession, fileName);
                if (System.IO.File.Exists(phisicalPath))
                {
                    desktop.SetBackgroundImage(SKBitmap.Decode(phisicalPath));
                }
            }

            var saveResult = await OutcomeAdapter.DesktopOperationAsync(CreateCommandArguments(), new DesktopSaveIdentifier(target: Allabex.Core.DomainObjects.Bookmark.DesktopEnum.Workspace, desktop: desktop), cancellationToken);
            return new object[] { "DESKTOP", Desktop.GetClientDesktop(HttpContext, UserSession, saveResult.Outcome)};
        }

        /// <summary>
        /// Returns the first row's "background" column when it holds a non-empty byte array; an
        /// empty result, a missing table or row, a non-byte value, or any exception all give null.
        /// </summary>
        private async Task<byte[]> LoadImageBytes(string link, CancellationToken cancellationToken = default)
        {

            try
            {
                var outcome = await OutcomeAdapter.LoadImageAsync(CreateCommandArguments(link), cancellationToken);
                if (outcome?.Data != null && outcome.Data.Tables.Count > 0 && outcome.Data.Tables[0].Rows.Count > 0)
                {
                    var background = outcome.Data.Tables[0].Rows[0]["background"];
                    var backgroundBuffer = background as byte[];
                    if (backgroundBuffer != null && backgroundBuffer.Length > 0)
                    {
                        return backgroundBuffer;
                    }
                }
            }
            catch { return null; }
            return null;
        }

        public async Task<string> LoadImage(string link, string id, CancellationToken cancellationToken = default)
        {
            var buffer = await LoadImageBytes(link, cancellationToken);
            if (buffer != null)
            {
                // The MIME type is always png, whatever format the stored bytes are in.
                return "data:image/png;base64," + Convert.ToBase64String(buffer);
            }
            return null;
        }

        public async Task<object> SaveChanges(CancellationToken cancellationToken, DesktopGroupSaveOutcome changes)
        {
            // A null request returns an empty DesktopSaveResult without calling the adapter.
            if (changes == null) return new DesktopSaveResult();

            if(changes.Items.Count > 0)
            {
                foreach(var item in changes.Items)
                {
                    // Cells hold already-quoted values, so the code is compared with its quotes;
                    // for such items the mode in cell 8 is parsed case-insensitively and rewritten
                    // as the quoted enum name, while an unparsable value is left unchanged.
                    if (item[4] == "'UNGROUP_CODE'")
                    {
                        if (System.Enum.TryParse<DesktopBackgroundMode>(item[8], true, out DesktopBackgroundMode dbm))
                        {
                            item[8] = $"'{dbm}'";
                        }
                    }
                }
            }

            if (changes.Widgets.Count > 0)
            {
                foreach(var widget in changes.Widgets)
                {
                    // Only 19-cell widget rows are converted; rows of any other length pass
                    // through as sent.
                    if(widget.Length == 19)
                    {
                        try
                        {
                            string widgetType = widget[4];
                            // Cell 4 arrives as a number and leaves as the quoted WidgetType name,
                            // so "3" becomes the quoted name of value 3.
                            widget[4] = "'" + Enum.GetName(typeof(WidgetType), Convert.ToInt32(widgetType)) + "'";
                            string widgetParamsJsonStr = widget[18];
                            var widgetParams = JsonConvert.DeserializeObject<List<WidgetParams>>(widgetParamsJsonStr);
                            // The JSON parameter list is re-serialized as XML, inner single quotes
                            // are doubled, and the result is wrapped in quotes; an empty list
                            // becomes the bare text null.
                            widget[18] = widgetParams.Count > 0 ? "'"+widgetParams
                                .XmlSerializeToString<List<WidgetParams>>().Replace("'", "''")+"'" : "null";
                            // Any XML text of 8000 characters or more is dropped to null, as is
                            // any parse or conversion failure in the catch below.
                            if (widget[18].Length >= 8000) widget[18] = "null";
                        }
                        catch
                        {
                            widget[18] = "null";
                        }
                    }
                }
            }

            if (changes.Desktop != null && changes.Desktop.Length == 8)
            {
                if (changes.Image != null && changes.ImageModified)
                {
                    // Cell 6 holds the quoted desktop id; stripping the quotes gives, for example,
                    // bg_42.jpg.
                    var fileName = "bg_"+changes.Desktop[6].Replace("'", "")+".jpg";
                    // This only passes when the name contains no directory part, so the file
                    // looked up stays in the user's desktop folder.
                    if (fileName == Path.GetFileName(fileName))
                    {
                        var phisicalPath = PathProvider.DesktopPathPhis(UserSession, fileName);
                        if (System.IO.File.Exists(phisicalPath))
                        {
                            // A modified image is replaced by the file on disk when one exists;
                            // otherwise the uploaded bytes are kept.
                            changes.Image = await System.IO.File.ReadAllBytesAsync(phisicalPath, cancellationToken);
                        }
                    }
                }
            }
            return await OutcomeAdapter.Save2Async(CreateCommandArguments(changes), cancellationToken);
        }

        public async Task<object> Import()
        {
            try
            {
                return await Desktop.ImportAsync(HttpContext, UserSession, OutcomeAdapter);
            }
            catch (Exception ex)
            {
                return Json(new { isValid = false, forceclose = true, error = await CreateAndLogError(ex, "Ошибка выполнения операции", "")});
            }
        }

        public async Task<object> GetDesktop(string link, string name, string mode)
        {
            try
            {
                var lnk = string.IsNullOrEmpty(link) ? null : link;
                DesktopViewMode md;
                // Any non-empty link forces Guest mode, whatever mode says; without a link, a null
                // or unparsable mode falls back to Service.
                if (lnk != null) md = DesktopViewMode.Guest;
                else if (!System.Enum.TryParse<DesktopViewMode>(mode, out md)) md = DesktopViewMode.Service;
                return await Desktop.GetDesktopAsync(HttpContext, UserSession, lnk, name, OutcomeAdapter, md);

            }
            catch (Exception ex)
            {
                return Json(new object[] { "ERROR", await CreateAndLogError(ex, "Ошибка при получении рабочего стола.", "") });
            }
        }

    }
}
