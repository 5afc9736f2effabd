/*
 * Exports database server error logs to zip archives under the user's physical paths. A model
 * resolved for the data source at construction supplies the logs. For a full export, all log files
 * are copied into a fresh directory named by a GUID and that directory is compressed. The current
 * log instead comes back as tables that are written to text files and packed. Both paths return
 * the GUID archive name so the caller can locate the file.
 */
using Allabex.Core.Chips.Archivers;
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainModels.SQLAdmin;
using Allabex.Core.Multithreading;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.DbList
{
    public class ServerErrorLogsManager
    {
        private DataSource m_dataSource;
        private ServerErrorLogModel m_serverErrorLogModel;
        private UserSession m_user;

        private FakeBackgroundHandler bgHandler = new FakeBackgroundHandler();

        public ServerErrorLogsManager(DataSource dataSource, UserSession user)
        {
            m_dataSource = dataSource;
			m_user = user;
			InitModel();
        }

        private void InitModel()
        {
            m_serverErrorLogModel = SimpleModelProvider.ResolveModel<ServerErrorLogModel>(m_dataSource);
        }

		public async Task<string> CreateAllErrorLogsArchive(CancellationToken cancellationToken)
		{
			// The GUID gives each request its own directory, so concurrent exports do not share
			// one, and the token can cancel both the copying and the compressing.
			var archiveName = Guid.NewGuid().ToString();
			var archiveDir =  PathProvider.DbListServerErrorLogArchFilePathPhis(m_user, archiveName);
			await m_serverErrorLogModel.GetAllErrorLogFilesAsync(archiveDir, null, cancellationToken);
			await CompressDir(cancellationToken, archiveDir,  GetErrorLogArchiveFilePath(archiveDir));

			return archiveName;
		}

        public object CreateCurrentErrorLog()
        {
			m_serverErrorLogModel.GetCurrentErrorLog(bgHandler, out var outcome);

			var currentErrorLogOutcome = (RelationalOutcome)outcome;

			// A null outcome gives null instead of an archive name.
			return currentErrorLogOutcome == null ? null : PackOutcome(currentErrorLogOutcome);
		}

		private string PackOutcome(IRelationalOutcome outcome)
		{
			List<string> files = new List<string>();

			string archiveName = Guid.NewGuid().ToString();

			foreach (DataTable table in outcome.Data.Tables)
			{
				// With one table the file is ERRORLOG.txt. With several, each file takes its table
				// name with quotes turned into underscores, so tables 1 and "x" give
				// ERRORLOG.1.txt and ERRORLOG._x_.txt. A table named 0 among several also maps to
				// plain ERRORLOG.
				var postfix = outcome.Data.Tables.Count > 1 ? table.TableName.Replace("\"", "_") : "0";
				var trueName = "ERRORLOG" + (postfix == "0" ? "" : "." + postfix);
				var filePath = GetErrorLogTextFilePath(trueName, archiveName);

				var text = table.GetText(false);
				File.WriteAllText(filePath, text);

				files.Add(filePath);
			}

			string arcName = GetErrorLogArchiveFilePath(archiveName);

			var arc = new SevenZipArchiver();
			arc.Pack(files, arcName, true); 
			
			return archiveName;															
		}

		/// <summary>
		/// Appends .zip to the given name and resolves it under the user's error log archive
		/// folder.
		/// </summary>
		public string GetErrorLogArchiveFilePath(string archiveName) => PathProvider.DbListServerErrorLogArchiveFilePathPhis(m_user, archiveName + ".zip");

		private string GetErrorLogTextFilePath(string fileName, string archiveName = null) => PathProvider.DbListServerErrorLogFilePathPhis(m_user, fileName + ".txt", archiveName);

		private static async Task CompressDir(CancellationToken cancellationToken, string arcDir, string arcName)
		{
			SevenZipArchiver archive = new SevenZipArchiver();
			await archive.CompressDirectoryAsync(arcDir, arcName, shareReadAccess: true, arcFormat: SevenZipArchiver.SzOutArchiveFormat.szOAF_ZIP, cancellationToken: cancellationToken);
		}


	}
}
