/*
 * Builds physical disk paths under the web root, and the matching URLs on the user's server
 * address, for temp files, reports, user profiles, exchange folders and upload gates. Most
 * physical helpers also create the folder before returning, so callers can write at once. Every
 * physical path starts from PhysicalPath, and the common temp helpers add a subfolder named after
 * Startup.FileVersion, which keeps files of different file versions apart. URL helpers usually
 * call their physical twin first, so the folder exists before a URL to it is handed out. Helpers
 * with a try/catch rewrap folder errors in an Exception carrying ERROR_FOLDER_CREATE_MESSAGE; the
 * others let Directory exceptions propagate unchanged.
 */
using Allabex.Core;
using Allabex.Core.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using System;
using System.IO;
using System.Linq;

namespace web_core
{
	[Serializable]
	[SerializationFormat(SerializationFormat.Xml)]
	public static class PathProvider
	{
		/// <summary>
		/// Text of every wrapper exception thrown when a folder cannot be created; the original
		/// exception is kept as InnerException.
		/// </summary>
		private const string ERROR_FOLDER_CREATE_MESSAGE = "Ошибка создания временной папки";

		/// <summary>
		/// Folder name under temp that EodUnloadFilesPath reads on each access; it is public and
		/// mutable, so changing it moves every EOD unload path built afterwards.
		/// </summary>
		public static string EodUnloadFolderName = "EODUnloads";
		public static string BPMNEodUnloadFolderName = "BPMNEOD";

		/// <summary>
		/// Заменяет недопустимые символы имени файла в пути на "_".
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static string ReplaceInvalidFileNameChars(string path)
		{
			// Because '/' is an invalid file-name character on every platform, and '\' is also
			// invalid on Windows, separators are replaced too, so pass a single name rather than a
			// full path.
			char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
			// The IndexOfAny check returns the input unchanged when nothing needs replacing;
			// otherwise each invalid char is replaced in turn, e.g. on Windows "a:b?c" becomes
			// "a_b_c".
			return path.IndexOfAny(invalidFileNameChars) < 0 ? path : invalidFileNameChars.Aggregate(path, (current, c) => current.Replace(c, '_'));
		}

		/// <summary>
		/// Подпапка временной папки, совпадающая с версией файлов (Startup.FileVersion)
		/// </summary>
		public static string SubTempFolder=>Startup.FileVersion;

		/// <summary>
		/// Read on every access, so all paths reflect BaseServiceContext.WebRootPath at call time.
		/// </summary>
		public static string PhysicalPath => BaseServiceContext.WebRootPath;

		/// <summary>
		/// Paths here are joined with '/' regardless of platform; file APIs on Windows accept it as
		/// well.
		/// </summary>
		public static string PhysicalClientAppPath => PhysicalPath + "/ClientApp";
		public static string PhysicalIndexHtml => PhysicalPath + "/Views/Home";
		/// <summary>
		/// Prefers the session's RealServerAddress and falls back to the request-derived base,
		/// which ends with '/'; with both null it returns "unknown". Callers append "temp/..." with
		/// no separator, so the base must end with '/'.
		/// </summary>
		public static string VirtualPath(HttpContext context, UserSession user)
		{
			return user != null
				? user.RealServerAddress
				: context != null
				? RealServerAddressDefinedByRequest(context)
				: "unknown";
		}

		/// <summary>
		/// Per-user folder inside the versioned common temp folder, e.g. user name " user1 " gives
		/// PhysicalPath/temp/&lt;FileVersion&gt;/user1 after trimming; a null user throws
		/// NullReferenceException on user.Name.
		/// </summary>
		public static string UserPhysical(UserSession user, ILogger logger)
		{
			string folder = CommonPhysical(user, logger) + "/" + user.Name.Trim();
			try
			{
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, ex);
			}
			return folder;
		}

		/// <summary>
		/// UserPhysical already creates the physical folder, so the check below normally finds it;
		/// the returned URL is CommonVirtual plus the trimmed name.
		/// </summary>
		public static string UserVirtual(UserSession user, ILogger logger)
		{
			string folder = UserPhysical(user, logger) ?? "";
			string path = CommonVirtual(user, logger) + "/" + user.Name.Trim();
			try
			{
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, ex);
			}
			return path;
		}

		/// <summary>
		/// Shared temp folder for the current file version, PhysicalPath/temp/&lt;FileVersion&gt;,
		/// created when missing.
		/// </summary>
		public static string CommonPhysical(UserSession user, ILogger logger)
		{
			string folder = PhysicalPath + "/temp/" + SubTempFolder;
			try { if (!Directory.Exists(folder)) Directory.CreateDirectory(folder); }
			catch (Exception e) { throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, e); }
			return folder;
		}

		/// <summary>
		/// Same scheme as CommonPhysical but under temp/Unloads, so unload files are kept apart
		/// from other temp files of the same version.
		/// </summary>
		public static string CommonPhysicalUnloads(UserSession user, ILogger logger)
		{
			string folder = PhysicalPath + "/temp/Unloads/" + SubTempFolder;
			try { if (!Directory.Exists(folder)) Directory.CreateDirectory(folder); }
			catch (Exception e) { throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, e); }
			return folder;
		}

		/// <summary>
		/// URL twin of CommonPhysical. RealServerAddress is concatenated without a separator, so a
		/// base ending in ".../app/" gives ".../app/temp/&lt;FileVersion&gt;".
		/// </summary>
		public static string CommonVirtual(UserSession user, ILogger logger)
		{
			string folder = CommonPhysical(user, logger) ?? "";
			string path = user.RealServerAddress + "temp/" + SubTempFolder;
			try
			{
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, ex);
			}
			return path;
		}

		/// <summary>
		/// URL twin of CommonPhysicalUnloads; it ensures the physical folder exists before
		/// returning the URL.
		/// </summary>
		public static string CommonVirtualUnloads(UserSession user, ILogger logger)
		{
			string folder = CommonPhysicalUnloads(user, logger) ?? "";
			string path = user.RealServerAddress + "temp/Unloads/" + SubTempFolder;
			try
			{
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, ex);
			}
			return path;
		}

		/// <summary>
		/// subFolder is appended as given, so it may hold nested segments; CreateDirectory creates
		/// every missing level.
		/// </summary>
		public static string MapUserPhysical(UserSession user, string subFolder, ILogger logger)
		{
			string folder = UserPhysical(user, logger) + "/" + subFolder;
			try
			{
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, ex);
			}
			return folder;
		}

		/// <summary>
		/// Creates the physical subfolder first, then builds the URL from UserVirtual, which
		/// resolves UserPhysical again.
		/// </summary>
		public static string MapUserVirtual(UserSession user, string subFolder, ILogger logger)
		{
			string folder = UserPhysical(user, logger) + "/" + subFolder;
			try
			{
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, ex);
			}
			return UserVirtual(user, logger) + "/" + subFolder;
		}

		/// <summary>
		/// Unlike VirtualPath this needs a non-null user, because the trimmed name forms a path
		/// segment; a non-empty fileName becomes a folder segment followed by '/'.
		/// </summary>
		public static string UserRepGenVirtual(HttpContext context, UserSession user, bool excel, string fileName = null)
		{
			return VirtualPath(context, user) + "temp/Report/" + user.Name.Trim() + "/" + (Utils.IsStringEmpty(fileName) ? String.Empty : fileName) + "/";
		}
		/// <summary>
		/// MapPhysical already creates temp/Report/&lt;name&gt; outside the try block, so its IO
		/// errors are not wrapped. The method returns the folder when fileName is null, or the file
		/// path inside it otherwise.
		/// </summary>
		public static string UserRepGenPhysical(UserSession user, ILogger logger, string fileName = null)
		{
			string path = MapPhysical("temp/Report/" + user.Name.Trim());
			try { if (!Directory.Exists(path)) Directory.CreateDirectory(path); }
			catch (Exception e) { throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, e); }
			return fileName != null ? Path.Combine(path,fileName) : path;
		}

		/// <summary>
		/// Resolves to PhysicalPath/temp/Report/&lt;trimmed name&gt;/books, a subfolder of the
		/// report folder used by UserRepGenPhysical.
		/// </summary>
		public static string BooksDirectory(UserSession user, ILogger logger)
		{
			return GetSpecialTempFolder(logger, new string[] { "temp", "Report", user.Name.Trim(), "books" });
		}

		/// <summary>
		/// The folder for the given uid is created when missing; with the default uid the user's
		/// Ecard folder itself is returned.
		/// </summary>
		public static string GetEcardTempDirectory(UserSession user, ILogger logger, string uid = "")
		{
			return GetSpecialTempFolder(logger, GetRelEcardTempDirectory(user, uid));
		}

		/// <summary>
		/// Returned as segments so callers can combine them with another base. An empty uid is
		/// skipped by Path.Combine, while a null uid makes it throw ArgumentNullException.
		/// </summary>
		public static string[] GetRelEcardTempDirectory(UserSession user, string uid = "")
		{
			return new string[] { "temp", "Ecard", user.Name.Trim(), uid };
		}

		public static string GetDXTempFolder(ILogger logger)
		{
			return GetSpecialTempFolder(logger, new string[] { "temp", "DX" });
		}
		/// <summary>
		/// Joins the segments with the platform separator, then MapPhysical prefixes PhysicalPath +
		/// "/" and creates the folder. Errors raised inside MapPhysical occur before the try and
		/// are not wrapped.
		/// </summary>
		public static string GetSpecialTempFolder(ILogger logger, string[] subPath)
		{
			string path = MapPhysical(Path.Combine(subPath));
			try { if (!Directory.Exists(path)) Directory.CreateDirectory(path); }
			catch (Exception e) { throw new Exception(ERROR_FOLDER_CREATE_MESSAGE, e); }
			return path;
		}

		/// <summary>
		/// Creates the folder whenever it is missing, so even lookups have this side effect;
		/// subFolder is relative to the web root.
		/// </summary>
		public static string MapPhysical(string subFolder)
		{
			string path = PhysicalPath + "/" + subFolder;

			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			return path;
		}

		/// <summary>
		/// Creates the user's profile folder and returns a file path inside it; the file itself is
		/// not created.
		/// </summary>
		public static string BpmsTreeSettingsPath(UserSession user)
		{
			string path = UserPhysicalProfiles(user);
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			return path + "/bpmstree_nodes";
		}

		/// <summary>
		/// gridId goes into the file name as given, e.g. "orders" gives .../Grid/filter_orders.
		/// </summary>
		public static string GridFilterSettingsPath(UserSession user, string gridId)
		{
			string path = UserPhysicalProfiles(user) + "/Grid";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			return path + "/filter_" + gridId;
		}

		/// <summary>
		/// Sort settings share the Grid folder with filters and differ only by the sort_ prefix.
		/// </summary>
		public static string GridSortSettingsPath(UserSession user, string gridId)
		{
			string path = UserPhysicalProfiles(user) + "/Grid";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			return path + "/sort_" + gridId;
		}

		/// <summary>
		/// Returns a file path named Incomes inside the Incomes profile folder, i.e.
		/// .../&lt;db&gt;/&lt;name&gt;/Incomes/Incomes.
		/// </summary>
		public static string IncomesPath(UserSession user)
		{
			string path = UserPhysicalProfiles(user) + "/Incomes";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			return path + "/Incomes";
		}

		/// <summary>
		/// Only the Files folder is created; fileName is appended as given.
		/// </summary>
		public static string IncomesFilesPathPhis(UserSession user, string fileName)
		{
			string path = UserPhysicalProfiles(user) + "/Incomes/Files";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + fileName;
		}

		/// <summary>
		/// Both names are passed through UtilsFile.ReplaceInvalidCharacters before use, and
		/// IncomesEodFolderPathPhis creates the folder.
		/// </summary>
		public static string IncomesEodFilesPathPhis(string folderName, string fileName)
		{
			folderName = UtilsFile.ReplaceInvalidCharacters(folderName);
			fileName = UtilsFile.ReplaceInvalidCharacters(fileName);
			string path = IncomesEodFolderPathPhis(folderName);
			return Path.Combine(path, fileName);
		}

		/// <summary>
		/// Временная папка для входящих файлов в temp/EOD
		/// </summary>
		/// <param name="folderName"></param>
		/// <returns></returns>
		public static string IncomesEodFolderPathPhis(string folderName)
		{
			// GetFullPath turns the mixed separators and any relative segments into one absolute
			// path; the folder is keyed only by folderName, not by user.
			string path = Path.GetFullPath(PhysicalPath + "/temp/EOD/" + folderName);
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Recomputed on each read, so it follows later changes to EodUnloadFolderName and
		/// PhysicalPath.
		/// </summary>
		public static string EodUnloadFilesPath => Path.GetFullPath(PhysicalPath + "/temp/" + EodUnloadFolderName);
		/// <summary>
		/// Получить полный путь к файлу, скачанному по имени файла
		/// folder - временная папка из имени файла, который был скачан, fileName - загружаемый файл
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static string EodFilePhisByDownloadFileName(string folder, string fileName)
		{
			string basePath = EodUnloadFilesPath;
			// A null folder counts as empty. An absolute fileName replaces the preceding parts in
			// Path.Combine, and the prefix check below then rejects it.
			string path = Path.Combine(folder ?? "", fileName);
			// The path is normalised against the unload root, e.g. folder "s1" and fileName
			// "a.xml" stay inside it, while fileName "../../x" resolves outside and is rejected.
			path = Path.GetFullPath(Path.Combine(basePath, path));
			string baseWithSeparator = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// The trailing separator stops a sibling folder whose name only starts with EODUnloads
			// from matching. It also rejects a result equal to the root itself. The comparison is
			// ordinal, so it is case-sensitive.
			if (!path.StartsWith(baseWithSeparator, StringComparison.Ordinal))
				throw new ArgumentException("Недопустимый путь к файлу", nameof(fileName));
			return path;
		}

		/// <summary>
		/// Абсолютный путь к файлу в папке выгрузки temp/EODUnloads.
		/// </summary>
		/// <param name="folder">Name of receive folder</param>
		/// <param name="fileName">Name of receive file</param>
		/// <returns></returns>
		public static string EodUnloadFilePathPhis(string folder, string fileName)
		{
			// Names are sanitised first; afterwards only the parent folder of the final path is
			// created, not the file.
			folder = UtilsFile.ReplaceInvalidCharacters(folder);
			fileName = UtilsFile.ReplaceInvalidCharacters(fileName);

			string path = Path.Combine(EodUnloadFilesPath, folder);
			path = Path.Combine(path, fileName);

			// Проверяем директорию на существование
			string dirPath = Path.GetDirectoryName(path);
			if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
			return path;
		}

		/// <summary>
		/// The session id and file name are inserted into the query string verbatim, without URL
		/// encoding.
		/// </summary>
		public static string EodDownloadUrl(UserSession user, string sessionId, string file)
		{
			return user.RealServerAddress + "EOD/Download?session=" + sessionId + "&file=" + file;
		}

		public static string BPMNEodDownloadUrl(UserSession user)
		{
			return user.RealServerAddress + "BPMNExim/DownloadExportFile";
		}

		/// <summary>
		/// Builds under the EODUnloads root, not temp/BPMNEOD, and does not sanitise names. With a
		/// null fileName it creates and returns the session folder; otherwise it creates the file's
		/// parent folder and returns the file path.
		/// </summary>
		public static string BPMNEodUnloadFilePathPhis(string sessionId, string fileName)
		{
			string path = Path.Combine(EodUnloadFilesPath, sessionId);

			string dirPath = null;
			if (fileName != null)
			{
				path = Path.Combine(path, fileName);
				dirPath = Path.GetDirectoryName(path);
			}
			else
			{
				dirPath = path;
			}

			// Проверяем директорию на существование
			if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
			return path;
		}

		/// <summary>
		/// Sanitises both names, creates temp/BPMNEOD/&lt;folder&gt; as an absolute path and
		/// returns the file path inside it.
		/// </summary>
		public static string IncomesBPMNEodFolderPathPhis(string folderName, string fileName)
		{
			folderName = UtilsFile.ReplaceInvalidCharacters(folderName);
			fileName = UtilsFile.ReplaceInvalidCharacters(fileName);

			string path = Path.GetFullPath(PhysicalPath + "/temp/BPMNEOD/" + folderName);
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return Path.Combine(path, fileName);
		}

		/// <summary>
		/// Returns a path named mails inside the Incomes profile folder; only Incomes is created.
		/// </summary>
		public static string IncomesMailsPathPhis(UserSession user)
		{
			string path = UserPhysicalProfiles(user) + "/Incomes";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			return path + "/mails";
		}

		/// <summary>
		/// URL twin of IncomesFilesPathPhis. It creates nothing, and through UserVirtualProfiles it
		/// throws ArgumentException for a null user.
		/// </summary>
		public static string IncomesFilesPathVirt(HttpContext context, UserSession user, string fileName)
		{
			return UserVirtualProfiles(context, user) + "/Incomes/Files/" + fileName;
		}

		/// <summary>
		/// Only the Desktop folder is created; fileName is appended as given.
		/// </summary>
		public static string DesktopPathPhis(UserSession user, string fileName)
		{
			string path = UserPhysicalProfiles(user) + "/Desktop";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + fileName;
		}

		public static string DesktopPathVirt(HttpContext context, UserSession user, string fileName)
		{
			return UserVirtualProfiles(context, user) + "/Desktop/" + fileName;
		}

		/// <summary>
		/// With a base, the first segment is that base, so Path.Combine gives an absolute folder.
		/// Without one, ImagesPathVirt joins the segments with '/' to build a URL.
		/// </summary>
		public static string[] ImagesPath(string basePath = null)
		{
			if (!String.IsNullOrEmpty(basePath)) return new string[] { basePath, "ClientApp", "build", "resources", "images" };
			else return new string[] { "ClientApp", "build", "resources", "images" };
		}

		public static string ImagesPathPhis
		{
			get
			{
				// Creates nothing; the result is the built client image folder under the web root.
				return Path.Combine(ImagesPath(PhysicalPath));
			}
		}
		/// <summary>
		/// E.g. base ".../app/" and "logo.png" give
		/// ".../app/ClientApp/build/resources/images/logo.png".
		/// </summary>
		public static string ImagesPathVirt(HttpContext context, UserSession user, string fileName)
		{
			return VirtualPath(context, user) + String.Join('/', ImagesPath()) + "/" + fileName;
		}

		public static string ProtocolPathPhis(string fileName)
		{
			return ProtocolPathPhis(fileName, false);
		}

		/// <summary>
		/// Unlike UserPhysical, the name is not trimmed here, so a name with surrounding spaces
		/// maps to a different folder.
		/// </summary>
		public static string LocalDataBaseUser(UserSession user, string fileName)
		{
			string path = PhysicalPath + "/temp/LocalDataBase/" + user.Name;
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + fileName;
		}

		/// <summary>
		/// Shared, non-user counterpart of LocalDataBaseUser under a folder named All.
		/// </summary>
		public static string LocalDataBaseUserAll(string fileName)
		{
			string path = PhysicalPath + "/temp/LocalDataBase/All";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + fileName;
		}

		public static string ProtocolPathPhis(string fileName, bool excel)
		{
			return ProtocolPathPhis(fileName, excel, false);
		}

		/// <summary>
		/// excel takes precedence: excel true gives temp/Report/Excel, excel false with unload true
		/// gives temp/Unloads, and both false give temp/Protocols. This temp/Unloads is the
		/// unversioned parent of CommonPhysicalUnloads.
		/// </summary>
		public static string ProtocolPathPhis(string fileName, bool excel, bool unload)
		{
			string path = excel ? PhysicalPath + "/temp/Report/Excel"
				: unload ? PhysicalPath + "/temp/Unloads" : PhysicalPath + "/temp/Protocols";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + fileName;
		}

		public static string ProtocolPathVirtual(HttpContext context, UserSession user, string fileName)
		{
			return VirtualPath(context, user) + "temp/Protocols/" + fileName;
		}

		/// <summary>
		/// Plain concatenation; nothing is checked or created.
		/// </summary>
		public static string IconPathPhis(string fileName)
		{
			return PhysicalPath + "/images/icons/" + fileName;
		}

		/// <summary>
		/// Same folder as ProtocolPathPhis(fileName, false, false).
		/// </summary>
		public static string IconProtocolPathPhis(string fileName)
		{
			string path = PhysicalPath + "/temp/Protocols";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + fileName;
		}

		/// <summary>
		/// Keyed by database and user name, so one login on two databases gets separate profiles.
		/// Nothing is created here; each caller creates the subfolder it needs.
		/// </summary>
		public static string UserPhysicalProfiles(UserSession user)
		{
			return PhysicalPath + "/temp/Profiles/" + user.DataBase + "/" + user.Name;
		}

		public static string UserVirtualProfiles(HttpContext context, UserSession user)
		{
			// The check runs before VirtualPath, so VirtualPath's null-user fallback is never
			// reached from here.
			if (user == null) throw new ArgumentException("user");
			return VirtualPath(context, user) + "temp/Profiles/" + user.DataBase + "/" + user.Name;
		}

		/// <summary>
		/// Same folder as ApplicationDataPath, but created when missing.
		/// </summary>
		public static string Cache(string fileName)
		{
			string path = PhysicalPath + "/temp/Data";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + fileName;
		}

		public static string ApplicationDataPath
		{
			get
			{
				return PhysicalPath + "/temp/Data";
			}
		}

		public static string BugzillaScreenshot()
		{
			// A new GUID name gives every call its own .png path, so separate calls do not share a
			// file.
			string name = Guid.NewGuid().ToString() + ".png";
			string path = PhysicalPath + "/temp/Data/BugzillaScreenshot";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + name;
		}

		public static string RealServerAddress(UserSession user)
		{
			return user.RealServerAddress;
		}

		public static string RealServerAddressDefinedByRequest(HttpContext context)
		{
			// Rebuilds the request URL from scheme, host, PathBase and Path.
			var uri = new Uri(context.Request.Scheme + "://" + context.Request.Host + context.Request.PathBase + context.Request.Path);
			// Cuts after the last '/', dropping the final segment, e.g. PathBase /app and Path
			// /Home/Index give "<scheme>://<host>/app/Home/".
			return uri.AbsoluteUri.Substring(0, (uri.AbsoluteUri.LastIndexOf('/') + 1));
		}

		/// <summary>
		/// Relative to PhysicalPath and starting with '/', so it is appended without an extra
		/// separator.
		/// </summary>
		public static string RelPhysicalUploads => "/temp/UploadsGate/FromService";

		/// <summary>
		/// Получить общий путь к папке файлов, поступающих из сервиса.
		/// </summary>
		/// <returns></returns>
		public static string GetCommonPhysicalUploads()
		{
			// Backslashes in the web root become '/', so the whole path uses one separator style.
			string path = (PhysicalPath + RelPhysicalUploads).Replace("\\", "/");
			if (!Directory.Exists(path)) Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Получить относительный путь к папке файлов пользователя, поступающих из сервиса.
		/// </summary>
		/// <param name="user"></param>
		/// <returns></returns>
		public static string UserRelPhysicalUploads(UserSession user)
		{
			// Relative counterpart of GetUserPhysicalUploads; it creates nothing.
			return (RelPhysicalUploads + "/" + user.Name).Replace("\\", "/");
		}

		/// <summary>
		/// Получить путь к папке файлов пользователя, поступающих из сервиса.
		/// </summary>
		/// <param name="user"></param>
		/// <returns></returns>
		public static string GetUserPhysicalUploads(UserSession user)
		{
			// GetCommonPhysicalUploads creates the common folder first, then the user's subfolder
			// is created.
			string path = (GetCommonPhysicalUploads() + "/" + user.Name).Replace("\\", "/");
			if (!Directory.Exists(path)) Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Mirror of the FromService helpers above, for files going to the service.
		/// </summary>
		public static string RelPhysicalToUploads => "/temp/UploadsGate/ToService";

		/// <summary>
		/// Получить общий путь к папке загрузки файлов в сервис.
		/// </summary>
		/// <returns></returns>
		public static string GetCommonPhysicalToUploads()
		{
			string path = (PhysicalPath + RelPhysicalToUploads).Replace("\\", "/");
			if (!Directory.Exists(path)) Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Получить относительный путь к папке загрузки файлов в сервис пользователя.
		/// </summary>
		/// <param name="user"></param>
		/// <returns></returns>
		public static string UserRelPhysicalToUploads(UserSession user)
		{
			return (RelPhysicalToUploads + "/" + user.Name).Replace("\\", "/");
		}

		/// <summary>
		/// Получить путь к папке загрузки файлов в сервис пользователя.
		/// </summary>
		/// <param name="user"></param>
		/// <returns></returns>
		public static string GetUserPhysicalToUploads(UserSession user)
		{
			string path = (GetCommonPhysicalToUploads() + "/" + user.Name).Replace("\\", "/");
			if (!Directory.Exists(path)) Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Ends with '/', so callers can append a file name directly; appLocale is used as given.
		/// </summary>
		public static string GetLocalesPath(string appLocale)
		{
			return PhysicalPath + "/locales/" + appLocale + "/";
		}

		#region Server

		/// <summary>
		/// Only the BackupDb folder is created; fileName is appended as given.
		/// </summary>
		public static string DbListBackupDBFolderPathPhis(UserSession user, string fileName)
		{
			string path = UserPhysicalProfiles(user) + "/DBList/BackupDb";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path + "/" + fileName;
		}

		/// <summary>
		/// Passes archiveName as the file name with no archive subfolder, so the result is the file
		/// path ErrorLog/&lt;archiveName&gt;.
		/// </summary>
		public static string DbListServerErrorLogArchiveFilePathPhis(UserSession user, string archiveName)
		{
			return DbListServerErrorLogFilePathPhis(user, archiveName, null);
		}
		/// <summary>
		/// A non-null archiveName inserts and creates a subfolder, e.g. ("a.log", "arc1") gives
		/// ErrorLog/arc1/a.log.
		/// </summary>
		public static string DbListServerErrorLogFilePathPhis(UserSession user, string fileName, string archiveName = null)
		{
			string path = DbListServerErrorLogFolderPathPhis(user);
			if (archiveName != null)
			{
				path = Path.Combine(path, archiveName);
			}
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return Path.Combine(path, fileName);
		}

		/// <summary>
		/// Creates and returns ErrorLog/&lt;archiveName&gt; as a folder, whereas
		/// DbListServerErrorLogArchiveDirPathPhis returns the same path without creating it.
		/// </summary>
		public static string DbListServerErrorLogArchFilePathPhis(UserSession user, string archiveName)
		{
			string path = DbListServerErrorLogFolderPathPhis(user);
			path = Path.Combine(path, archiveName);
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path;
		}

		public static string DbListServerErrorLogArchiveDirPathPhis(UserSession user, string archiveName)
		{
			return Path.Combine(DbListServerErrorLogFolderPathPhis(user), archiveName);
		}
		/// <summary>
		/// Creates the ErrorLog folder when missing; every error-log helper above resolves through
		/// this method.
		/// </summary>
		public static string DbListServerErrorLogFolderPathPhis(UserSession user)
		{
			string path = Path.Combine(UserPhysicalProfiles(user), "DBList", "ErrorLog");
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path;
		}
		#endregion

		/// <summary>
		/// Only "report", in any letter case, is recognised, and it routes to the report folder
		/// with fileName applied. A null, empty or other type returns the user's temp folder and
		/// ignores fileName.
		/// </summary>
		public static string GetFolderByType(UserSession user, ILogger logger, string type, string fileName = null)
		{
			if (!String.IsNullOrEmpty(type))
			{
				type = type.ToLower();
				switch (type)
				{
					case "report":
						return UserRepGenPhysical(user, logger, fileName);
					default:
						break;
				}
			}

			return UserPhysical(user, logger);
		}
	}
}
