/*
 * Serves desktop requests from an HTTP layer: saving, loading, renaming, deleting, user and owner
 * links, background images, export, import and the desktop tree. Each operation builds command
 * arguments for a desktop adapter. Loading, saving and importing all end in GetClientDesktop,
 * which turns a desktop object into the client payload and writes or locates its background image.
 * Most hierarchy operations swallow exceptions and return false, while SaveAsync returns an
 * "ERROR" pair. Results are typed object, so callers get arrays, lists, booleans or anonymous
 * objects depending on the path. Uploads are always read from the first form file of the request.
 */
using Allabex.Core.Chips.Archivers;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.Bookmark;
using Allabex.Core.DomainObjects.Desktop;
using Allabex.Core.IO;
using Allabex.Core.Serialization.Json;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using SkiaSharp;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace web_core
{
    ///<summary>
    /// Рабочий стол
    ///</summary>
    public static class Desktop
    {
        /// <summary> Сохранение рабочего стола из JSON </summary>
        public static async Task<object> SaveAsync(HttpContext context, UserSession user, string jsonDt, DesktopGroupAdapter desktopGroupAdapter, CancellationToken cancellationToken = default)
        {
            string error = string.Empty;
            try
            {
                // JSON text "null" leaves dto null and the method falls through to an "ERROR" pair
                // with an empty message; parse, base64 or save failures return the exception's
                // message instead.
                var deserialized = JsonConvert.DeserializeObject(jsonDt, typeof(DesktopGroupOutcome));
                var dto = deserialized as DesktopGroupOutcome;

                if (dto != null)
                {
                    // An empty base64 string sets no background image; otherwise the bytes are
                    // decoded into a bitmap before the desktop goes to the adapter.
                    dto.SetBackgroundImage(Utils.IsStringEmpty(dto.BackgroundImageBase64) ? null : SKBitmap.Decode(Convert.FromBase64String(dto.BackgroundImageBase64)));
                    DesktopSaveResult saveResult = await desktopGroupAdapter.DesktopOperationAsync(new CommandArguments(user.DataSource), new DesktopSaveIdentifier(DesktopEnum.Save2Table, dto, null), cancellationToken);
                    // On success the result is a two-element array tagged "DESKTOP" whose second
                    // element is the client payload built from the desktop the adapter returns.
                    return new object[] { "DESKTOP", GetClientDesktop(context, user, saveResult.Outcome) };
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return new string[] { "ERROR", error };
        }

        /// <summary> Получение рабочего стола </summary>
        public static async Task<object> GetDesktopAsync(HttpContext context, UserSession user, string link, string name, DesktopGroupAdapter desktopGroupAdapter, DesktopViewMode mode = DesktopViewMode.standard, CancellationToken cancellationToken = default)
        {
            var outcome = await desktopGroupAdapter.GetDesktopAsync(CoreManager.CreateCommandArguments(user, link, name, mode), cancellationToken);
            // With no link and a non-standard view mode, the loaded desktop is written back
            // through Save2Async as one row of values. Name, owner and id are wrapped in single
            // quotes, while link, view mode number and ratio are passed bare.
            if (link == null && mode != DesktopViewMode.standard)
            {
                await desktopGroupAdapter.Save2Async(CoreManager.CreateCommandArguments(user, new object[]{
                    new DesktopGroupSaveOutcome
                    {
                        Desktop = new string[]
                        {
                            outcome.Link,
                            $"'{outcome.Name}'",
                            ((int)outcome.DesktopViewMode).ToString(),
                            $"'{(outcome.Owner.ToString() ?? "null")}'",
                            "1",
                            "0",
                            $"'{outcome.Id}'",
                            outcome.Ratio.ToString()
                        },
                        Link = outcome.Link
                    }
                }), cancellationToken);
            }
            return GetClientDesktop(context, user, outcome);
        }

        /// <summary> Переименование рабочего стола </summary>
        public static async Task<object> RenameAsync(UserSession userSession, string[] links, string name, DesktopHierarchyAdapter desktopHierarchyAdapter, CancellationToken cancellationToken = default)
        {
            try
            {
                // Links are renamed one call at a time; an exception stops the loop and returns
                // false, after the links before it were already sent to the adapter.
                foreach (string link in links)
                {
                    await desktopHierarchyAdapter.DesktopOperationAsync(CoreManager.CreateCommandArguments(userSession,
                        DesktopEnum.Rename, name, new List<string> { link }, new List<string>()), cancellationToken);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary> Список пользователей конрешного рабочего стола</summary>
        public static async Task<object> GetUsersAsync(UserSession userSession, string link, DesktopHierarchyAdapter desktopHierarchyAdapter, CancellationToken cancellationToken = default)
        {
            try
            {
                DesktopSaveResult res = await desktopHierarchyAdapter.DesktopOperationAsync(CoreManager.CreateCommandArguments(userSession,
                    DesktopEnum.GetUsers, string.Empty, new List<string> { link }, new List<string>()), cancellationToken);

                List<string> links = new List<string>();

                // Each result row contributes its "users" column as text. On any failure the
                // method returns false instead of a list, so callers must check the result's type.
                DataTable dt = res.RelationOutcome.ToDataTable();

                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        links.Add(row["users"].ToString());
                    }
                }

                return links;
            }
            catch
            {
                return false;
            }
        }

        /// <summary> Установка связи ользователь-рабочий стол</summary>
        public static async Task<object> SetUsersAsync(UserSession userSession, string link, List<string> links, DesktopHierarchyAdapter desktopHierarchyAdapter, CancellationToken cancellationToken = default)
        {
            try
            {
                // The given list is passed in one call as the targets of the single desktop link.
                await desktopHierarchyAdapter.DesktopOperationAsync(CoreManager.CreateCommandArguments(userSession,
                    DesktopEnum.SetUsers, string.Empty, new List<string> { link }, links), cancellationToken);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary> Установка агрегированной связи для всех пользователей </summary>
        public static async Task<object> ResetUsersAsync(UserSession userSession, string link, DesktopHierarchyAdapter desktopHierarchyAdapter, CancellationToken cancellationToken = default)
        {
            try
            {
                await desktopHierarchyAdapter.DesktopOperationAsync(CoreManager.CreateCommandArguments(userSession,
                    DesktopEnum.ResetUsers, string.Empty, new List<string> { link }, new List<string>()), cancellationToken);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary> Установка владельца глобального рабочего стола </summary>
        public static async Task<object> SetOwnerAsync(UserSession userSession, string link, string owner, DesktopHierarchyAdapter desktopHierarchyAdapter, CancellationToken cancellationToken = default)
        {
            try
            {
                await desktopHierarchyAdapter.DesktopOperationAsync(CoreManager.CreateCommandArguments(userSession,
                    DesktopEnum.SetOwner, string.Empty, new List<string> { link }, new List<string> { owner }), cancellationToken);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Удаление рабочего стола
        /// </summary>
        public static async Task<object> DeleteAsync(UserSession userSession, string[] links, DesktopHierarchyAdapter desktopHierarchyAdapter, CancellationToken cancellationToken = default)
        {
            try
            {
                // As in RenameAsync, each link is a separate call, and the first failure ends the
                // loop with false.
                foreach (string link in links)
                {
                    await desktopHierarchyAdapter.DesktopOperationAsync(CoreManager.CreateCommandArguments(userSession, DesktopEnum.Delete, string.Empty, new List<string> { link }, new List<string>()), cancellationToken);
                }

            }
            catch
            {
                return false;
            }
            return true;
        }


        /// <summary> Получение рабочего стола для загрузки на клиент </summary>
        /// <returns> Рабочий стол (JSON), виртуальный путь </returns>
        public static object GetClientDesktop(HttpContext context, UserSession userSession, DesktopGroupOutcome dto)
        {
            string pathVirt = string.Empty, imagePathVirt = string.Empty;
            // Without an inline image the default background fills ImagePath and Path stays empty;
            // with an inline image Path is set and ImagePath stays empty.
            if (string.IsNullOrEmpty(dto.BackgroundImageBase64))
            {
                imagePathVirt = FindDefaultBackground(context, userSession);
            }

            if (!string.IsNullOrEmpty(dto.BackgroundImageBase64))
            {

                // For data sources at version V2102 or later no file is written and Path is the
                // fixed text "someImage". Older ones get the image written to bg_{Id}.jpg in the
                // user's desktop folder, and FileMode.Create replaces any earlier file.
                if (ComplexVersions.IsGreaterOrEqual(ComplexVersions.Get(userSession.DataSource), ComplexVersions.V2102))
                {
                    pathVirt = "someImage";
                }
                else
                {
                    var fileName = $"bg_{dto.Id}.jpg";
                    var pathPhys = PathProvider.DesktopPathPhis(userSession, fileName);
                    pathVirt = PathProvider.DesktopPathVirt(context, userSession, fileName);

                    byte[] buffer = Convert.FromBase64String(dto.BackgroundImageBase64);
                    using (FileStream fs = new FileStream(pathPhys, FileMode.Create))
                    {
                        fs.Write(buffer, 0, buffer.Length);
                        fs.Flush();
                    }
                }
                // Clearing the base64 keeps the image bytes out of the returned payload; dto is
                // the caller's object, so the caller sees this change too.
                dto.BackgroundImageBase64 = null;
            }

            if (dto.WidgetPanel?.Settings?.Widgets != null)
            {
                // Widgets are reordered by row, then by column within a row, before reaching the
                // client.
                dto.WidgetPanel.Settings.Widgets=dto.WidgetPanel.Settings.Widgets.OrderBy(w=>w.Row).ThenBy(w=>w.Column).ToList();
            }

            return new { Desktop = dto, Path = pathVirt, ImagePath = imagePathVirt };
        }

        private static string FindDefaultBackground(HttpContext context, UserSession user)
        {
            if (Directory.Exists(PathProvider.ImagesPathPhis))
            {
                // Example: culture "en-US" gives the pattern "desktop_default_en.jpg", while an
                // empty or one-letter culture name gives "desktop_default.jpg"; the pattern has no
                // wildcard, so only that one file can match.
                var culture = !string.IsNullOrEmpty(user.CultureName) && user.CultureName.Length > 1
                                 ? "_" + user.CultureName.Substring(0, 2)
                                 : string.Empty;

                string[] localfiles = Directory.GetFiles(PathProvider.ImagesPathPhis, "desktop_default" + culture + ".jpg");

                if (localfiles.Length > 0)
                {
                    FileInfo fi = new FileInfo(localfiles[0]);
                    return PathProvider.ImagesPathVirt(context, user, fi.Name);
                }
            }
            return string.Empty;
        }

        /// <summary> Сохранение файла сточника фонового рисунка рабочего стола </summary>
        public static async Task<object> SaveImage(HttpContext context, UserSession user, string desktopId, CancellationToken cancellationToken = default)
        {
            // Only the first uploaded file is used; a request without files throws.
            if (context.Request.Form.Files.Count == 0) throw new Exception("Нет файла [Request.Form.Files=0]");

            IFormFile postedFile = context.Request.Form.Files[0];

            var fileName = $"bg_{desktopId}.jpg";
            // Path.GetFileName keeps only the last path segment, so an id containing a directory
            // separator makes the two names differ and is rejected before any path is built.
            if (fileName != Path.GetFileName(fileName)) throw new ArgumentException("Некорректный идентификатор рабочего стола", nameof(desktopId));
            var phisicalPath = PathProvider.DesktopPathPhis(user, fileName);

            if (System.IO.File.Exists(phisicalPath)) System.IO.File.Delete(phisicalPath);

            await using (Stream stream = new FileStream(phisicalPath, FileMode.Create))
            {
                await postedFile.CopyToAsync(stream, cancellationToken);
            }

            // The saved file is decoded again only to read its width and height, which are
            // returned as strings after the virtual path.
            using (SKBitmap img = SKBitmap.Decode(Path.GetFullPath(phisicalPath)))
            {
                var size = img.Info.Size;
                return new[] { PathProvider.DesktopPathVirt(context, user, fileName), size.Width.ToString(), size.Height.ToString() };
            }
        }

        /// <summary> Экспорт рабочего стола в xml-файл </summary>
        public static async Task<DesktopSaveResult> ExportAsync(UserSession userSession, List<string> links, DesktopHierarchyAdapter desktopHierarchyAdapter, CancellationToken cancellationToken = default)
        {
            // The target list argument is null here, while the other hierarchy calls pass an empty
            // list.
            return await desktopHierarchyAdapter.DesktopOperationAsync(CoreManager.CreateCommandArguments(userSession, DesktopEnum.Export, string.Empty, links, null), cancellationToken);
        }

        public static async Task<string> GetImportFileAsync(HttpContext context, UserSession user, DirectoryInfo dir)
        {
            if (context.Request.Form.Files.Count == 0) throw new Exception("Нет файла [Request.Form.Files=0]");

            IFormFile postedFile = context.Request.Form.Files[0];

            // Only the file-name part of the client's name is kept, so the upload lands directly
            // in dir; an existing file with that name is deleted first.
            var fileName = Path.GetFileName(postedFile.FileName);
            var fullFileName = Path.Combine(dir.FullName, fileName);

            if (System.IO.File.Exists(fullFileName)) System.IO.File.Delete(fullFileName);

            await using (Stream stream = new FileStream(fullFileName, FileMode.Create))
            {
                await postedFile.CopyToAsync(stream);
                return fullFileName;
            }
        }

        public static async Task<List<DesktopGroupOutcome>> GetOutcomesAsync(HttpContext context, UserSession user)
        {
            var outcomes = new List<DesktopGroupOutcome>();
            var error = string.Empty;

            var dataPath = PathProvider.GetUserPhysicalUploads(user);

            var dir = Directory.CreateDirectory(Path.Combine(dataPath, "Desktops"));

            // The same RemoveFiles call runs before the upload and after parsing. Because the scan
            // below reads every *.desktop file in the folder, anything left there would be
            // imported too.
            IOHelper.RemoveFiles(dataPath, "*", true);

            var fullName = await GetImportFileAsync(context, user, dir);

            var name = Path.GetFileName(fullName);
            var ext = Path.GetExtension(name);

            // A ".zip" upload is unpacked into the same folder; any other upload is read only if
            // its own name ends in ".desktop", compared case-sensitively.
            if (ext == ".zip")
            {
                new ZipBuiltinArchiver().UnPack(fullName, dir.FullName);
            }

            if (string.IsNullOrEmpty(error))
            {
                foreach (var desktop in Directory.GetFiles(dir.FullName, "*.desktop"))
                {
                    // Each .desktop file is parsed as one desktop object, in the order
                    // Directory.GetFiles returns them.
                    outcomes.Add(InternalSerializer.JsonDeserialize<DesktopGroupOutcome>(
                                 await File.ReadAllTextAsync(desktop)));
                }
            }

            IOHelper.RemoveFiles(dataPath, "*", true); 
            
            return outcomes;
        }

        public static async Task<object> ImportAsync(HttpContext context, UserSession user, DesktopGroupAdapter desktopGroupAdapter, CancellationToken cancellationToken = default)
        {
            var outcomes = await GetOutcomesAsync(context, user);
            // Every parsed desktop is saved, but only the first saved one becomes the client
            // payload; an upload with no .desktop file ends in the exception below.
            if (outcomes.Count > 0)
            {
                var savedOutcomes = new List<DesktopGroupOutcome>();
                foreach (DesktopGroupOutcome outcome in outcomes)
                {
                    outcome.Link = "-1"; //чтобы был INSERT
                    DesktopSaveResult saveResult = await desktopGroupAdapter.DesktopOperationAsync(new CommandArguments(user.DataSource), new DesktopSaveIdentifier(DesktopEnum.Save2Table, outcome, null), cancellationToken);
                    savedOutcomes.Add(saveResult.Outcome);
                }
                if (savedOutcomes.Count > 0)
                    return GetClientDesktop(context, user, savedOutcomes[0]); 
            }
            throw new Exception("Файл поврежден или имеет некорректный формат");
        }

        public static async Task<object> GetDesktopListAsync(DesktopHierarchyAdapter desktopHierarchyAdapter, UserSession userSession, string sourceNodeName, bool chekExists = false, bool all = false, CancellationToken cancellationToken = default)
        {
            // chekExists goes into the command arguments; all set to true skips removing the rows
            // named sourceNodeName.
            CommandArguments args = CoreManager.CreateCommandArguments(userSession, chekExists);
            DataSet treeDataSet = (await desktopHierarchyAdapter.GetTreeDataSetAsync(args, cancellationToken)).Data;

            if (!all)
            {
                TryExcludeServiceDesktops(treeDataSet, sourceNodeName);
            }

            return await desktopHierarchyAdapter.BuildNavigationTreeOutcomeAsync(args, null, treeDataSet, 0, null, cancellationToken);
        }

        private static void TryExcludeServiceDesktops(DataSet treeDataSet, string sourceNodeName)
        {
            if (treeDataSet.Tables.Count > 0)
            {
                // Any failure while filtering is swallowed, and the tree is then built from
                // whatever the table holds at that point.
                try
                {
                    // Single quotes in the name are doubled for DataTable filter syntax, so "a'b"
                    // gives "name = 'a''b'"; a null name gives "name = ''".
                    DataRow[] sourceRows = treeDataSet.Tables[0].Select("name = '" + sourceNodeName?.Replace("'", "''") + "'");
                    if (sourceRows.Length > 0)
                    {
                        // Rows are marked deleted from last to first, and AcceptChanges then drops
                        // them from the table so the tree builder no longer sees them.
                        for (int i = (sourceRows.Length - 1); i >= 0; i--)
                        {
                            sourceRows[i].Delete();
                        }
                        treeDataSet.Tables[0].AcceptChanges();
                    }
                }
                catch { }
            }
        }
    }
}
