/*
 * Drives the database administration tree for one client and caches everything it resolves on the
 * instance. The constructor checks that the session is authorized, a system administrator and
 * allowed by the remote administration setting. After that, the data source, access mask, model
 * and tree outcome are resolved lazily on first use. The data source and access mask travel
 * between requests through DbListSessionManager under string keys, so a later manager built with
 * DataSourceSessionStorageKey reaches the server chosen earlier. Backup, mail, process and error
 * log work goes to small managers built on the same data source, and model methods are called by
 * name through InvokeModelTask.
 */
using Allabex.Core;
using Allabex.Core.Chips.CacheManager.CacheManager.CacheImplementations.RedisCache;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainModels.SQLAdmin;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters.SQLAdmin;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.DomainObjects.OutcomeIdentifiers.SqlAdmin;
using Allabex.Core.DomainObjects.SqlAdmin;
using Allabex.Core.Exceptions;
using Allabex.Core.Multithreading;
using Allabex.Core.Tasks;
using Allabex.Core.Tree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using web_core.Models;

namespace web_core.DbList
{
	public class DbListManager
	{
		public UserSession UserSession;
		public string ClientID;
		/// <summary>
		/// Null means the manager works on UserSession.DataSource; a non-null key reads a data
		/// source saved earlier in session storage, and InitDataSourceByConnectionSettings
		/// overwrites it with the key it saves.
		/// </summary>
		public string DataSourceSessionStorageKey;

		DataSource m_dataSource;
		/// <summary>
		/// Stays DbAccessMask.None until read through GetDbAccessMask, which repeats the lookup on
		/// every call while the value is still None.
		/// </summary>
		public DbAccessMask m_dbAccess;
		public string DbAccessString;

		DbListModel m_model;
		public DbListSessionManager SessionManager;
		DbListAdapter m_adapter;

		DbTreeOutcome m_outcome;
		private readonly string noAccess = "Нет доступа";
		protected string NoAccessExceptionMessage = "Нет доступа";

		public DbListManager(DbListManagerCreateParams managerParams, ISessionStorage sessionStorage)
		{
			UserSession = managerParams.UserSession;
			ClientID = managerParams.ClientId;
			DataSourceSessionStorageKey = managerParams.DataSourceSessionStorageKey;

			// Access is checked before the session manager exists, so a rejected user throws
			// without session storage being touched.
			CheckAccess();
			SessionManager = new DbListSessionManager(ClientID, sessionStorage);
		}

		private void CheckAccess()
		{
			// An unauthorized session gets a plain Exception with no message, unlike the license
			// check, which throws SoftException with NoAccessExceptionMessage.
			if (!UserSession.IsAuthorized)
			{
				throw new Exception();
			}

			UserSession.CheckIsSysAdmin();

			CheckLicenseAccess();
		}

		private void CheckLicenseAccess()
		{
			RemoteAdministrationMode ra = CustomSettings<SystemSettings, PlatformConfigSection>.Config.AllowRemoteAdministration;
			if ((ra == RemoteAdministrationMode.AllowOnlyInsideIP && ApplicationContext.Current.IsInsideEnvironment == true) || (ra == RemoteAdministrationMode.Disable))
			{
				throw new SoftException(NoAccessExceptionMessage);
			}
		}

		/// <summary>
		/// Loading the outcome first also saves its access mask under the storage key; the client
		/// nodes come from the outcome root's direct children, built by TreeSqlAdmin.
		/// </summary>
		public List<SqlAdminNode> GetDbListTree()
		{
			var outcome = GetOutcome();
			DbListModel model = GetModel();

			TreeSqlAdmin.SQLAdminTree cachedTree = TreeSqlAdmin.GetTree(UserSession, outcome.Tree.DirectChildren.Nodes, model);

			return cachedTree.nodes;
		}

		public string GetModelDataSourceType()
		{
			return GetModel().DataSourceType.ToString();
		}

		/// <summary>
		/// The first call resolves the data source and access mask and builds the model; later
		/// calls return the same instance, even after InitDataSourceByConnectionSettings replaces
		/// the data source.
		/// </summary>
		public DbListModel GetModel()
		{
			if (m_model == null)
			{
				InitModel();
			}

			return m_model;
		}

		DbListAdapter GetAdapter()
		{
			// Cached on first use; GetPerformanceInformation goes through here, while InitOutcome
			// asks the session for an adapter of its own.
			return m_adapter ?? (m_adapter = UserSession.GetAdapter<DbListAdapter>());
		}

		/// <summary>
		/// This and the next getters each build a new helper over the current data source without
		/// caching it, so a helper already handed out keeps the data source it was built with.
		/// </summary>
		public BackupManager GetBackupManager()
		{
			return new BackupManager(GetDataSource(), UserSession.GetAdapter<RestoreDatabaseAdapter>());
		}

		public DbProcessListManager GetDbProcessListManager()
		{
			// The session's data source is passed as the master source, whose database name
			// DbProcessListManager uses for its query, and the managed source supplies the server
			// id and database.
			return new DbProcessListManager(UserSession.DataSource, GetDataSource(), UserSession.GetAdapter<DbProcessListAdapter>());
		}

		public DbMailListManager GetDbMailListManager()
		{
			return new DbMailListManager(GetDataSource(), UserSession.GetAdapter<Allabex.Core.DomainObjects.Adapters.MailManager.SqlAdminMailListAdapter>());
		}

		public ServerErrorLogsManager GetServerErrorLogsManager()
		{
			return new ServerErrorLogsManager(GetDataSource(), UserSession);
		}

		public DbMailProfileManager GetDbMailProfileManager()
		{
			return new DbMailProfileManager(GetDataSource(), UserSession.GetAdapter<DbMailProfileAdapter>());
		}

		private void InitModel()
		{
			// The data source and access mask are resolved first because both feed the model; with
			// no outcome loaded yet, the mask comes from session storage under
			// DataSourceSessionStorageKey.
			GetDataSource();
			GetDbAccessMask();

			m_model = SimpleModelProvider.ResolveModel<DbListModel>(m_dataSource);
			m_model.Outcome = new DbTreeOutcome { DbAccess = m_dbAccess };

			if (m_model == null)
			{
				throw new Exception(NoAccessExceptionMessage);
			}

			// The model keeps the session's own data source as MainDataSource beside the managed
			// one it was resolved with.
			m_model.MainDataSource = UserSession.DataSource;
		}

		public DataSource GetDataSource()
		{
			if (m_dataSource == null)
			{
				InitDataSource();
			}

			return m_dataSource;
		}

		DbAccessMask GetDbAccessMask()
		{
			if (m_dbAccess == DbAccessMask.None)
			{
				InitDbAccessMask();
			}

			return m_dbAccess;
		}

		private void InitDataSource()
		{
			// A stored key wins over the session: a key saved by
			// InitDataSourceByConnectionSettings yields that server, while a null key falls back
			// to UserSession.DataSource; a null result either way throws.
			m_dataSource = DataSourceSessionStorageKey != null
				? SessionManager.GetDataSourceFromStorage(DataSourceSessionStorageKey)
				: UserSession.DataSource;

			if (m_dataSource == null)
			{
				throw new Exception("Не найден сервер!");
			}
		}

		private void InitDbAccessMask()
		{
			// An outcome already loaded in this instance supplies the mask; otherwise the mask
			// that InitOutcome saved for the same key in an earlier request is read back.
			if (m_outcome != null)
			{
				m_dbAccess = m_outcome.DbAccess;
			}
			else
			{
				m_dbAccess = SessionManager.GetDbAccess(DataSourceSessionStorageKey);
			}
		}

		/// <summary>
		/// Builds a data source from explicit connection settings and stores it under a new key,
		/// passing its database name, so later requests can send that key to reach the same server.
		/// A model or outcome cached earlier is not rebuilt, so call this before GetModel or
		/// GetDbListTree.
		/// </summary>
		public void InitDataSourceByConnectionSettings(ConnectionSettings settings)
		{
			m_dataSource = DbListModel.GetDataSource(settings);
			DataSourceSessionStorageKey = SessionManager.SaveDataSourceToStorage(m_dataSource, m_dataSource.Connection.DataBase);
		}

		DbTreeOutcome GetOutcome()
		{
			if (m_outcome == null)
			{
				InitOutcome();
			}

			return m_outcome;
		}

		void InitOutcome()
		{
			// Loads with the data source that GetDataSource resolves, so the outcome may be the
			// first thing a fresh manager loads.
			m_outcome =
				UserSession.GetAdapter<DbListAdapter>()
				.LoadOutcome(new CommandArguments(GetDataSource()), null);

			// Saving the mask lets a later manager with the same key get it through
			// InitDbAccessMask without loading the outcome again.
			SessionManager.SaveDbAccess(DataSourceSessionStorageKey, m_outcome.DbAccess);
		}

		/// <summary>
		/// Drops the branch's old key from storage when one is given, then saves the current data
		/// source again for the node's database and returns the new key to the client.
		/// </summary>
		public DbListNodeRefreshKey UpdateNodeSessionKey(SqlAdminParam node, string dbSessionKey)
		{
			var target = TreeSqlAdmin.GetInode(node);
			var dataSource = GetDataSource();

			if (!string.IsNullOrEmpty(dbSessionKey))
			{
				SessionManager.RemoveDataSourceFromStorage(dbSessionKey);
			}

			dbSessionKey = SessionManager.SaveDbBranchDataSource(dataSource, node.INode.DbName);

			return new DbListNodeRefreshKey
			{
				dbSessionKey = dbSessionKey
			};
		}

		/// <summary>
		/// Rebuilds the branch under a database or mail node and returns its children; any other
		/// node type returns null. A database branch also gets a storage key when the client sent
		/// none, so one key is reused across later expansions.
		/// </summary>
		public DbListBranchData GetNodeBranch(SqlAdminParam node, string dbSessionKey)
		{
			var target = TreeSqlAdmin.GetInode(node);
			var dataSource = GetDataSource();
			var model = GetModel();
			TreeSqlAdmin.SQLAdminTree tree;

			switch (node.INode.SqlAdminNodeType)
			{
				case SqlAdminNodeType.DB:
					// The ContainsKey check keeps repeated database expansions from adding the
					// Meta.GroupAdmin entry to the shared task dictionary again.
					if (!TaskProvider.Tasks.ContainsKey("Meta.GroupAdmin"))
					{
						TaskProvider.Tasks.Add("Meta.GroupAdmin", new TaskInfo());
					}
					model.UpdateDatabaseBranch(target);
					if (string.IsNullOrEmpty(dbSessionKey))
					{
						dbSessionKey = SessionManager.SaveDbBranchDataSource(dataSource, node.INode.DbName);
					}
					break;
				case SqlAdminNodeType.Mail:
					model.UpdateMailBranch(target);
					break;
				default:
					return null;
			}

			// m_model is already set because GetModel ran above; the tree is built from the
			// updated branch root's direct children.
			tree = TreeSqlAdmin.GetTree(UserSession, target.Root.DirectChildren.Nodes, m_model);
			return new DbListBranchData
			{
				data = tree.nodes,
				dbSessionKey = dbSessionKey
			};
		}

		public ITree<INavigationItem> GetNodeMenu(SqlAdminParam node)
		{
			var model = GetModel();
			var target = TreeSqlAdmin.GetInode(node);
			
			return model.GetMenu(target);
		}

		/// <summary>
		/// The model receives these values in this order after the leading null that
		/// CreateModelMethodInvokeArguments inserts: database name, backup path, server backup
		/// path, save-on-server flag and piece size.
		/// </summary>
		public object CheckBackupSpace(BackupDataBaseParams checkParams)
		{
			var dbName = checkParams.dbName;
			var backupFilename = checkParams.backupFilename;
			var savePath = checkParams.GetFullBackupPath();

			var fullServerBackupDbPath = BuildFullServerBackupDbPath(checkParams.backupFilename);

			var invokeParams = new DbListModelInvokeParams
			{
				TaskName = "CheckBackupSpace",
				ParamsList = new object[]
				{
					dbName,
					savePath,
					fullServerBackupDbPath,
					checkParams.saveOnServer,
					checkParams.peaceSize
				}
			};

			return InvokeModelTask(invokeParams);
		}

		/// <summary>
		/// A result that is not a SaveResult throws, and a failed one is returned as it is. With
		/// saveOnServer, the result of copying the backup replaces the backup's own result.
		/// </summary>
		public object BackupDataBase(BackupDataBaseParams backupParams)
		{
			var backupResult = DoBackupDataBase(backupParams) as SaveResult;
			SaveResult localBackupResult = null;

			if (backupResult == null)
			{
				throw new Exception();
			}

			if (backupResult.Fail)
			{
				return backupResult;
			}

			if (backupParams.saveOnServer)
			{
				return DoLocalBackupDataBase(backupParams);
			}

			return backupResult;
		}
		
		private object DoBackupDataBase(BackupDataBaseParams backupParams)
		{
			// The third argument is always false here; any copy for saveOnServer is made
			// afterwards by DoLocalBackupDataBase.
			var invokeParams = new DbListModelInvokeParams
			{
				TaskName = "BackupDatabase",
				ParamsList = new object[] { backupParams.dbName, backupParams.GetFullBackupPath(), false }
			};

			return InvokeModelTask(invokeParams);
		}

		private object DoLocalBackupDataBase(BackupDataBaseParams backupParams)
		{
			// A random file name serves as the copy's id, so repeated copies of the same backup
			// get distinct ids.
			var backupId = Path.GetRandomFileName();
			var fullServerBackupDbPath = BuildFullServerBackupDbPath(backupParams.backupFilename);
			var invokeParams = new DbListModelInvokeParams
			{
				TaskName = "CopyBackupLocal",
				ParamsList = new object[]
				{
					backupParams.GetFullBackupPath(),
					fullServerBackupDbPath,
					backupId,
					backupParams.peaceSize
				}
			};

			var localBackupResult = InvokeModelTask(invokeParams) as SaveResult;

			// On success the model's message is cleared before the result is returned.
			if (!localBackupResult.Fail)
			{
				localBackupResult.Message = "";
			}
			return localBackupResult;
		}

		/// <summary>
		/// Resolves a fresh model for the data source instead of the cached one, so this check
		/// neither builds nor reads the access mask.
		/// </summary>
		public SaveResult CheckDbConnectionsExists(string dbName)
		{
			var dataSource = GetDataSource();

			return SimpleModelProvider.ResolveModel<DbListModel>(dataSource)
				.CheckDbConnectionsExists(dbName, dataSource);
		}

		public object GetPerformanceInformation()
		{
			var dataSource = GetDataSource();
			var adapter = GetAdapter();

			var commandArguments = new CommandArguments(dataSource);
			var outcome = adapter.GetPerformanceInformation(commandArguments, default);

			// Returns the data as XML, or null when the outcome carries no data.
			return outcome.Data?.GetXml();
		}

		public SaveResult TurnOnMailServer()
		{
			return TurnSwitchMailServer(true);
		}

		public SaveResult TurnOffMailServer()
		{
			return TurnSwitchMailServer(false);
		}

		/// <summary>
		/// The returned SaveResult is always a new empty one and does not reflect what the model
		/// did.
		/// </summary>
		private SaveResult TurnSwitchMailServer(bool mode)
		{
			var model = GetModel();
			model.TurnSwitchMailServer(mode);

			return new SaveResult();
		}

		/// <summary>
		/// Calls the model's public method named TaskName by reflection with three arguments: a
		/// FakeBackgroundHandler, a null result slot and the parameter array. Reflection writes out
		/// and ref values back into that array, so slot 1 holds the result. For example,
		/// BackupDatabase with {db, path, false} is called as (handler, null, {null, db, path,
		/// false}). An unknown name skips the call and a new SaveResult is returned.
		/// </summary>
		public object InvokeModelTask(DbListModelInvokeParams invokeParams)
		{
			var taskName = invokeParams.TaskName;
			var model = GetModel();
			
			var methodInvokeArguments = CreateModelMethodInvokeArguments(invokeParams);

			// Вызвращаемый параметр выполнения метода выбирается по 2ому индексу, исключая порядок параметров метода
			model.GetType().GetMethod(taskName)?.Invoke(model, methodInvokeArguments);

			return methodInvokeArguments[1] ?? new SaveResult();
		}

		public string BuildFullServerBackupDbPath(string fileName)
		{
			return PathProvider.DbListBackupDBFolderPathPhis(UserSession, fileName);
		}

		/// <summary>
		/// Normalizes ParamsList in place, so the caller's array is changed: numeric values become
		/// Int32, SqlAdminParam values become tree nodes, and the string DataSource becomes a copy
		/// of the current data source set to its database.
		/// </summary>
		private object[] CreateModelMethodInvokeArguments(DbListModelInvokeParams invokeParams)
		{
			var invokeParameters = invokeParams.ParamsList;
			var dataSource = GetDataSource();
			var dbName = dataSource.Connection.DataBase;

			// A data source without a database name is rejected before any model method runs.
			if (string.IsNullOrEmpty(dbName))
				throw new ArgumentException("Error or Empty", nameof(dbName));

			for (int index = 0; index < invokeParameters.Length; index++)
			{
				if (invokeParameters[index] != null)
				{
					// A numeric value outside the Int32 range makes Convert.ToInt32 throw
					// OverflowException.
					if (Utils.IsNumber(invokeParameters[index]))
						invokeParameters[index] = Convert.ToInt32(invokeParameters[index]);

					if (invokeParameters[index] is SqlAdminParam)
						invokeParameters[index] = TreeSqlAdmin.GetInode((SqlAdminParam)invokeParameters[index]);

					if (Utils.IsStringsEqual(invokeParameters[index], "DataSource"))
						invokeParameters[index] = new DataSource(dataSource)
						{
							Connection = { DataBase = dbName }
						};
				}
			}

			var allParams = new object[] { null }.Concat(invokeParameters).ToArray(); // фейковый хандлер в начале  + без изменения порядка параметров метода

			return new object[] { new FakeBackgroundHandler(), null, allParams };
		}
	}

	/// <summary>
	/// Carries what the DbListManager constructor needs; a null DataSourceSessionStorageKey makes
	/// the manager use the session's own data source.
	/// </summary>
	public class DbListManagerCreateParams
	{
		public UserSession UserSession;
		public string ClientId;
		public string DataSourceSessionStorageKey;
	}
}
