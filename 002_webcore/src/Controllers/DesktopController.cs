/*
 * Serves the HTTP endpoints for desktops. It fills in document names for desktop group nodes,
 * moves desktop sets ("jars") in and out as JSON, and packs chosen desktops into a zip download
 * built in the user's upload folder. Rename, access, owner, delete and list requests go to the
 * static Desktop helper, passing the shared UserSession and the base controller's OutcomeAdapter.
 * Most handlers turn exceptions into a JSON array of "ERROR" and a logged message. Export instead
 * returns an object with res=false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Chips.Archivers;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.Desktop;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Exceptions;
using Allabex.Core.IO;
using Allabex.Core.Serialization.Json;
using Allabex.Core.Utils;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static web_core.UserSession;

namespace web_core.Controllers
{
    /// <summary>
    /// The DesktopHierarchyAdapter given to the base constructor becomes OutcomeAdapter, which the
    /// Desktop calls below receive.
    /// </summary>
    public class DesktopController : BaseController<DesktopController, DesktopHierarchyAdapter>
    {
        public DesktopController(
            DesktopHierarchyAdapter outcomeAdapter,
            ILogger<DesktopController> logger,
            IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage)
        { }

        /// <summary>
        /// Fetches a link/name table through DesktopTabAdapter for all nodes in one call, then
        /// matches each node's SourceLink against the table's link column. Matching nodes get their
        /// Name changed in place, nodes with no row keep their name, and the same list instance is
        /// returned.
        /// </summary>
        public async Task<List<DesktopGroupNode>> GetNames(List<DesktopGroupNode> nodes)
        {
            var dt = (await GetAdapter<DesktopTabAdapter>()
                .GetDocNameAsync(CreateCommandArguments(nodes)))
                .ToDataTable();

            foreach (var child in nodes)
            {
                // Single quotes are doubled for the DataTable filter syntax, so O'Brien becomes
                // link = 'O''Brien'. A null SourceLink yields the filter link = ''.
                var rows = dt.Select($"link = '{child.SourceLink?.Replace("'", "''")}'");
                if (rows.Any())
                {
                    // If several rows share a link, only the first row's name is used.
                    child.Name = rows[0]["name"].ToString();
                }
            }

            return nodes;
        }

        [HttpPost]
        public async Task<ActionResult> ImportJarsFromFile(CancellationToken cancellationToken)
        {
            var error = string.Empty;

            var dataPath = PathProvider.GetUserPhysicalUploads(UserSession);
            var di = Directory.CreateDirectory(Path.Combine(dataPath, "ImportJars"));
            IOHelper.RemoveFiles(dataPath, "*", true);

            var fullName = await Desktop
                .GetImportFileAsync(HttpContext, UserSession, di);

            var fileName = Path.GetFileName(fullName);
            var ext = Path.GetExtension(fileName);
            // The comparison is case-sensitive, so a file ending in .JSON takes the error branch.
            if (ext.Equals(".json"))
            {
                var json = await System.IO.File.ReadAllTextAsync(fullName, cancellationToken);

                // Json on a string serializes it as a JSON string literal, so the client receives
                // the file text as a string value, not as parsed objects.
                return Json(json);
            }

            return Json(new[] { "ERROR", error });
        }

        /// <summary>
        /// Returns the posted text unchanged as a UTF-8 download named from server local time in
        /// day.month.year_hhmmss form.
        /// </summary>
        public FileResult ExportJars(string group)
        {
            var fileName = $"jars_{DateTime.Now:dd.MM.yyyy_HHmmss}.json";
            var fileBytes = System.Text.Encoding.UTF8.GetBytes(group);

            return File(fileBytes, "application/octet-stream", fileName);
        }

        /// <summary>
        /// Writes the text to the incoming-files location as upload_jars_&lt;guid&gt;.json. The
        /// returned url omits the upload_ prefix, so url and name differ by that prefix.
        /// </summary>
        public object ExportJarsSend(string jars)
        {
            var url = $"jars_{Guid.NewGuid()}";
            var fileName = $"upload_{url}.json";
            var fullPath = PathProvider.IncomesFilesPathPhis(UserSession, fileName);

            System.IO.File.WriteAllText(fullPath, jars);
            var fi = new FileInfo(fullPath);

            return new { url = url + ".json", name = fileName, length = fi.Length };
        }

        /// <summary>
        /// Builds a zip of the requested desktops in a folder named after archiveName inside the
        /// user's upload path. It returns the bytes as a download, or an object with res=false and
        /// noshowerror=true on any failure.
        /// </summary>
        public async Task<ActionResult> Export(
            CancellationToken cancellationToken,
            string[] links,
            string archiveName = "Desktops")
        {
            try
            {
                if (!IsSessionInitiated)
                {
                    UserSession = await GetCurrentUserAsync(ClientId, UserSessionStorage, false, Logger);
                }

                var dataPath = PathProvider.GetUserPhysicalUploads(UserSession);
                var archiveDir = Path.Combine(dataPath, archiveName);
                // Rejects names that resolve outside the upload folder, such as "../other". The
                // ArgumentException is caught below and returned as the error object.
                if (!IsInsideFolder(dataPath, archiveDir))
                {
                    throw new ArgumentException("Недопустимое имя архива.", nameof(archiveName));
                }

                var di = Directory.CreateDirectory(archiveDir);
                IOHelper.RemoveFiles(dataPath, "*", true);

                var result = await Desktop
                    .ExportAsync(UserSession, links.ToList(), this.OutcomeAdapter, cancellationToken);

                var fileName = $"{archiveName}_{Guid.NewGuid()}.zip";
                var fullPath = Path.Combine(dataPath, fileName);
                // The zip path is built from archiveName too, so it gets the same containment
                // check.
                if (!IsInsideFolder(dataPath, fullPath))
                {
                    throw new ArgumentException("Недопустимое имя архива.", nameof(archiveName));
                }

                var archiver = new ZipBuiltinArchiver();
                foreach (var outcome in result.Outcomes)
                {
                    // Removes every character the platform forbids in file names. On Windows
                    // "Q1/Q2: plan" becomes "Q1Q2 plan". The link prefix keeps names distinct when
                    // two desktops share a display name.
                    var safeName = Path.GetInvalidFileNameChars()
                        .Aggregate(outcome.Name, (current, c) =>
                            current.Replace(c.ToString(), string.Empty));
                    var filePath = Path.Combine(di.FullName, $"{outcome.Link}.{safeName}.desktop");
                    await System.IO.File.WriteAllTextAsync(filePath, InternalSerializer.JsonSerialize(outcome), cancellationToken);
                }

                archiver.PackDir(di.FullName, fullPath, false, false);

                // The bytes are read into memory before the folder is cleared, so the response no
                // longer needs the file on disk.
                var fileBytes = await System.IO.File.ReadAllBytesAsync(fullPath, cancellationToken);
                IOHelper.RemoveFiles(dataPath, "*", true);

                return File(fileBytes, "application/octet-stream", fileName);
            }
            catch (Exception ex)
            {
                return Json(new { res = false, noshowerror = true, error = await CreateAndLogError(ex, "Ошибка выполнения операции") });
            }
        }

        /// <summary>
        /// Both paths are made absolute and stripped of trailing separators, then compared
        /// ordinally and case-sensitively. With base /data/u1, /data/u1/x and /data/u1 pass, but
        /// /data/u10 fails because the prefix must end with a separator. An empty base means the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return fullPath.Equals(basePath, StringComparison.Ordinal)
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        public async Task<ActionResult> SaveImage(string id)
        {
            try
            {
                /// фиксим проблему, пришлось зашивать файл в GET, чтобы он качался через ссылку, а не потоком байтов
                await TryRestoreUserSession();

                // The id is passed through UtilsFile.ReplaceInvalidCharacters before
                // Desktop.SaveImage sees it.
                return Json(await Desktop.SaveImage(HttpContext, UserSession, UtilsFile.ReplaceInvalidCharacters(id)));
            }
            catch (Exception ex)
            {
                return Json(new object[]
                        {
                        "ERROR",
                        await CreateAndLogError(ex, "Ошибка при сохранении картинки на сервере.")
                    });
            }
        }

        public async Task<ActionResult> Rename(string[] links, string name)
        {
            try
            {
                // Applies one name to every listed link in a single Desktop call.
                return Json(await Desktop.RenameAsync(UserSession, links, name, this.OutcomeAdapter));
            }
            catch (Exception ex)
            {
                return Json(new object[]
                        {
                        "ERROR",
                        await CreateAndLogError(ex, "Ошибка при переименовании рабочего стола.")
                    });
            }
        }

        public async Task<ActionResult> GetUsers(string link)
        {
            try
            {
                return Json(await Desktop.GetUsersAsync(UserSession, link, OutcomeAdapter));
            }
            catch (Exception ex)
            {
                return Json(new object[]
                        {
                        "ERROR",
                        await CreateAndLogError(ex, "Ошибка назначения доступа.")
                    });
            }
        }


        /// <summary>
        /// links arrives as one comma-separated string, so "a,b" becomes ["a","b"]. An empty string
        /// becomes one empty entry, not an empty list.
        /// </summary>
        public async Task<ActionResult> SetUsers(string link, string links)
        {
            try
            {
                return Json(await Desktop.SetUsersAsync(UserSession, link, links.Split(',').ToList(), OutcomeAdapter));
            }
            catch (Exception ex)
            {
                return Json(new object[]
                        {
                        "ERROR",
                        await CreateAndLogError(ex, "Ошибка назначения доступа.")
                    });
            }
        }

        public async Task<ActionResult> ResetUsers(string link)
        {
            try
            {
                return Json(await Desktop.ResetUsersAsync(UserSession, link, OutcomeAdapter));
            }
            catch (Exception ex)
            {
                return Json(new object[]
                        {
                        "ERROR",
                        await CreateAndLogError(ex, "Ошибка снятия доступа.")
                    });
            }
        }

        public async Task<ActionResult> SetOwner(string link, string owner)
        {
            try
            {
                return Json(await Desktop.SetOwnerAsync(UserSession, link, owner, OutcomeAdapter));
            }
            catch (Exception ex)
            {
                return Json(new object[]
                        {
                        "ERROR",
                        await CreateAndLogError(ex, "Ошибка назначения владельца.")
                    });
            }
        }

        public async Task<ActionResult> Delete(string[] links)
        {
            try
            {
                return Json(await Desktop.DeleteAsync(UserSession, links, OutcomeAdapter));
            }
            catch (Exception ex)
            {
                return Json(new object[]
                        {
                        "ERROR",
                        await CreateAndLogError(ex, "Ошибка при удалении рабочего стола.")
                    });
            }
        }

        /// <summary>
        /// A Branch user with a MasterDatabase set is refused. That SoftException is thrown before
        /// the try block, so it propagates instead of becoming the "ERROR" array. chekExists is
        /// passed through to Desktop.GetDesktopListAsync unchanged.
        /// </summary>
        public async Task<object> GetDesktopList(
            bool chekExists = false,
            CancellationToken cancellationToken = default)
        {
            var connectionSettings = UserSession.ConnectionSettings;
            if (connectionSettings.UserType == UserType.Branch &&
                !string.IsNullOrEmpty(connectionSettings.MasterDatabase))
            {
                throw new SoftException("Пользователь не зарегистрирован в указанной базе данных.");
            }

            try
            {
                return await Desktop.GetDesktopListAsync(OutcomeAdapter, UserSession, "", chekExists, false, cancellationToken);
            }
            catch (Exception ex)
            {
                return new object[]
                            {
                        "ERROR",
                        await CreateAndLogError(ex, "Ошибка при определении списка рабочих столов.")
                    };
            }
        }
    }
}
