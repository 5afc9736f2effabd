using Allabex.Core.Data.SqlTrace;
using Allabex.Core.DomainModels.SQLAdmin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace web_core.Controllers
{
	public sealed class SingletonSqlTrace
	{
		private readonly ConcurrentDictionary<string, SqlTraceModel> m_dictSqlTraceModel = new ConcurrentDictionary<string, SqlTraceModel>();
		private readonly ConcurrentDictionary<string, SqlTraceIdentifier> m_dictSqlTraceIdentifier = new ConcurrentDictionary<string, SqlTraceIdentifier>();

		// Используем lazy initialization для создания единственного экземпляра объекта
		// без приминения блокировки
		private static readonly Lazy<SingletonSqlTrace> lazy =
			new Lazy<SingletonSqlTrace>(() => new SingletonSqlTrace());

		public static SingletonSqlTrace Source => lazy.Value;

		public SingletonSqlTrace()
		{ }

		public SqlTraceModel GetModel(string ClientID)
		{
			m_dictSqlTraceModel.TryGetValue(ClientID, out SqlTraceModel model);
			return model;
		}
		public void SetModel(string ClientID, SqlTraceModel model)
		{
			m_dictSqlTraceModel.AddOrUpdate(key: ClientID, model, (_, _) => model);
		}

		public SqlTraceIdentifier GetIdentifier(string ClientID)
		{
			m_dictSqlTraceIdentifier.TryGetValue(ClientID, out SqlTraceIdentifier model);
			return model;
		}
		public void SetIdentifier(string ClientID, SqlTraceIdentifier identifier)
		{
			m_dictSqlTraceIdentifier.AddOrUpdate(key: ClientID, identifier, (_, _) => identifier);
		}

		public HashSet<string> Clients => new HashSet<string>(m_dictSqlTraceModel.Keys);

		public int Count => m_dictSqlTraceModel.Count;

		public void DeleteModelFromStorage(string ClientID)
		{
			if (ClientID != null && m_dictSqlTraceModel.ContainsKey(ClientID))
			{
				m_dictSqlTraceModel.TryRemove(ClientID, out var _);
				m_dictSqlTraceIdentifier.TryRemove(ClientID, out var _);
			}
		}
	}
}
