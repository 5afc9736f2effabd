/*
 * Serves files to the web client, takes chunked uploads and removes them again. Get reads clientId
 * and type from the query: with an id it hands off to Get(id), which serves a path and name kept
 * in session storage; otherwise the decoded request path becomes the file name. Get and DownLoad
 * both end in GetFile, which looks for the bare name in the folder PathProvider picks for the
 * session and type. UploadFileFine writes each part at its byte offset into a per-upload directory
 * under the common uploads folder, and DeleteTempFiles deletes those directories.
 */
using Allabex.Core.Data.Cryptography;
using Allabex.Core.DomainObjects;
using Allabex.Core.Physical;
using Allabex.Core.Web;
using Allabex.Core.Web.Mvc;
using Allabex.Meta.Images;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using web_core.Models;
using DirectoryInfo = System.IO.DirectoryInfo;

namespace web_core.Controllers
{
	/// <summary>
	/// Контроллер файлов
	/// </summary>
    public class FileController : BaseController<FileController>
    {
		/// <summary>
		/// Read only by Get(id), under keys made of the id plus "filepath" or "filename", scoped by
		/// the client id.
		/// </summary>
		private readonly ISessionStorage m_sessionStorage;

	    public FileController(ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage, ILogger<FileController> logger) : base(logger, userSessionStorage)
	    {
		    m_sessionStorage = sessionStorage;
	    }

		/// <summary>
		/// Получить файл по special ссылке
		/// </summary>
		[HttpGet]
		public async Task<IActionResult> Get()
		{
			// Stays null when the query has no type and is passed on as is to
			// PathProvider.GetFolderByType.
			string type = null;
			IQueryCollection query = Request.Query;
			// Set before either branch, so Get(id) below reads this clientId when the query
			// carries one.
			if (query.ContainsKey("clientId"))
				ClientId = query["clientId"].ToString();
			if (query.ContainsKey("type"))
				type = query["type"].ToString();

			// An id takes priority over the path, and the user lookup below is then skipped.
			if (query.ContainsKey("id"))
			{
				return await Get(query["id"].ToString());
			}

			// The returned user is not kept here.
			await web_core.UserSession.GetCurrentUserAsync(ClientId, UserSessionStorage, false, Logger);
			// GetFile keeps only the last path segment, e.g. "/File/Get/report%201.pdf" decodes
			// and ends up as "report 1.pdf".
			string fileName = HttpUtility.UrlDecode(Request.Path);

			return await GetFile(fileName, type);
		}

		/// <summary>
		/// Скачать файл
		/// </summary>
		[HttpPost]
	    public async Task<IActionResult> DownLoad(string fileName, string type)
		{
			return await GetFile(fileName, type);
		}

		private async Task<IActionResult> GetFile(string fileName, string type = null)
		{
			if (fileName == null)
				return NotFound();

			await TryRestoreUserSession();

			string pathToFile;
			string mime;

			try
			{
				// Path.GetFileName drops any directory part, so only a bare name is joined to the
				// type folder.
				fileName = UtilsFile.ReplaceInvalidCharacters(Path.GetFileName(fileName));
				// The extension is the text after the last dot, lowercased; a name with no dot,
				// e.g. "README", passes "readme" to the MIME lookup.
				string[] parts = fileName.Split('.');
				string extension = parts[parts.Length - 1].ToLower();
				mime = MimeTypes.GetMimeType2(extension);
				pathToFile = Path.Combine(PathProvider.GetFolderByType(UserSession, Logger, type), fileName);
				// A missing file and any exception in this block both end in 404.
				if (!System.IO.File.Exists(pathToFile))
					return NotFound();
			}
			catch (Exception ex)
			{
				Logger.LogWarning(ex, "Ошибка загрузки файла");
				return NotFound();
			}

			// Setting IsReadOnly clears the read-only attribute on the file on disk before it is
			// streamed.
			FileInfo info = new FileInfo(pathToFile) { IsReadOnly = false };
			return new FileActionResult(info.FullName, fileName, mime, Logger);
		}


		/// <summary>
        /// Загрузка файла
        /// </summary>
        public async Task<IActionResult> UploadFileFine(string qqfilename, int qqtotalfilesize, int qqpartindex, int qqtotalparts, int qqchunksize, int qqpartbyteoffset, string qquuid, string uid)
	    {
		    try
		    {
				await TryRestoreUserSession();
			    // A non-empty uid replaces qquuid, so every part sent with it lands in one
			    // directory and that value is echoed back.
			    qquuid = string.IsNullOrEmpty(uid) ? qquuid : uid;
				string dirName = UtilsFile.ReplaceInvalidCharacters(qquuid);
				string path = Path.Combine(PathProvider.GetCommonPhysicalToUploads(), dirName);
				await UtilsFile.CreateDirectoryAsync(path);
				// Backslashes become slashes and all slashes are then removed, e.g. "a\b/c.txt"
				// becomes "abc.txt", keeping the file one level inside the upload directory.
				qqfilename = qqfilename.Replace('\\', '/');
				qqfilename = qqfilename.Replace("/", "");

				string filePath = Path.Join(path, qqfilename);

				var file = Request.Form.Files["qqfile"];
				if (file == null) return Json(new { success = false, error = "Неопознанная ошибка", preventRetry = true });
				var stream = file.OpenReadStream();
				if (stream == null) return Json(new { success = false, error = "Отсутствует поток", preventRetry = true });
				// OpenOrCreate keeps bytes from earlier parts, so each part is written into the
				// same file at its own offset.
				await using (FileStream fstream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
				{
					// With 1048576-byte chunks, part index 2 arrives with offset 2097152 and is
					// written from there.
					fstream.Seek(qqpartbyteoffset, SeekOrigin.Begin);
					await stream.CopyToAsync(fstream);
					// The last (or only) part ends the file: what a longer earlier upload of the same name left goes.
					if (qqpartindex >= qqtotalparts - 1) fstream.SetLength(fstream.Position);
				}

				// Only the last part answers with the uuid; earlier parts fall through to the
				// reply at the end.
				if (qqpartindex == qqtotalparts - 1)
				{
					return Json(new { success = true, uuid = qquuid });
				}
		    }
		    catch (Exception ex)
		    {
			    // The error is logged and a link to its protocol page, built from AddInfo, is sent
			    // back as HTML in the error text.
			    var err = await CreateAndLogError(ex, "Общая ошибка сохранения файла");
				var url = await UtilsFile.CreateFileHtmlProtocolAsync(HttpContext, UserSession, err.AddInfo);
			    return Json(new { success = false, error = "<font color='red'>Ошибка обработки файла! <a href='" + url + "' target='_blank'>Посмотреть протокол</a></font>"});
			}

			// Reply for parts that are not the last one.
			return Json(new { success = true, jsract = true });
	    }


	    /// <summary>
	    /// Each entry's "uuid" names a directory under the uploads folder, but a non-empty uid is
	    /// used for every entry instead; directories that do not exist are skipped.
	    /// </summary>
	    public ActionResult DeleteTempFiles(List<Dictionary<string, string>> files, string uid)
	    {
		    // Sessions that are not authorized get 400 before anything is deleted.
		    if (!UserSession.IsAuthorized)
			    return BadRequest();

		    foreach (var f in files)
		    {
			    string uuid = string.IsNullOrEmpty(uid) ? f["uuid"].ToString() : uid;
				uuid = UtilsFile.ReplaceInvalidCharacters(uuid);
			    string filePath = Path.Combine(PathProvider.GetCommonPhysicalToUploads(), uuid);
			    if (Directory.Exists(filePath))
				    Directory.Delete(filePath, true);
		    }
		    return Ok();
	    }

	    /// <summary>
	    /// Returns 404 only when no path is stored; the file is sent as octet-stream under the
	    /// stored name.
	    /// </summary>
	    public async Task<IActionResult> Get(string id)
	    {
			string clientId = ClientId;
		    string path = await m_sessionStorage.GetAsync(clientId, id + "filepath") as string;
		    string filename = await m_sessionStorage.GetAsync(clientId, id + "filename") as string;
		    if (path == null)
			    return NotFound();
		    FileInfo info = new FileInfo(path);
		    return PhysicalFile(info.FullName, "application/octet-stream", filename);
	    }


	    /// <summary>
		/// Метод выдаёт firefox расширение
		/// </summary>
	    public ActionResult GetFirefoxExt()
	    {
		    // Sends a fixed extension package from the application's physical folder.
		    return File(Path.Combine(PathProvider.PhysicalPath, "npxcryptextension-firefox.xpi"), "application/x-xpinstall", "npxcryptextension-firefox.xpi");
	    }

	    /// <summary>
	    /// 2592000 seconds is 30 days of response caching.
	    /// </summary>
	    [ResponseCache(Duration = 2592000)]
		public ActionResult GetIconCss()
	    {
		    var files = new [] {
			    PathProvider.PhysicalClientAppPath + "/build/full_icons.css"
		    };
		    var existingFiles = files.Where(s => System.IO.File.Exists(s)).ToList();
		    // Without the prebuilt stylesheet, styles are generated by CssBuilder and joined one
		    // per line.
		    if (existingFiles.Count == 0)
		    {
			    var meta = CssBuilder.GetStyles();
			    return new ContentResult{Content = string.Join("\n", meta), ContentType = "text/css"};
		    }
		    else
		    {
			    return PhysicalFile(existingFiles[0], "text/css", "full_icons.css");
		    }
	    }
	}
}
