/*
 * Holds process-wide SQL trace state: two concurrent dictionaries map a trace id to its
 * SqlTraceModel and to its SqlTraceIdentifier. Set methods add or overwrite, get methods return
 * null for unknown ids, and deletion removes both entries together.
 */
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

		/// <summary>
		/// Lazy&lt;T&gt; creation is thread-safe by default, so concurrent first requests all get
		/// the same instance.
		/// </summary>
		public static SingletonSqlTrace Source => lazy.Value;

		public SingletonSqlTrace()
		{ }

		public SqlTraceModel GetModel(string traceId)
		{
			m_dictSqlTraceModel.TryGetValue(traceId, out SqlTraceModel model);
			return model;
		}
		public void SetModel(string traceId, SqlTraceModel model)
		{
			m_dictSqlTraceModel.AddOrUpdate(key: traceId, model, (_, _) => model);
		}

		public SqlTraceIdentifier GetIdentifier(string traceId)
		{
			m_dictSqlTraceIdentifier.TryGetValue(traceId, out SqlTraceIdentifier identifier);
			return identifier;
		}
		public void SetIdentifier(string traceId, SqlTraceIdentifier identifier)
		{
			m_dictSqlTraceIdentifier.AddOrUpdate(key: traceId, identifier, (_, _) => identifier);
		}

		/// <summary>
		/// A snapshot of the model keys in a new set, so a caller such as FlushData can delete
		/// entries while iterating it.
		/// </summary>
		public HashSet<string> Clients => new HashSet<string>(m_dictSqlTraceModel.Keys);

		/// <summary>
		/// Counts models only; an identifier stored without a model is not counted.
		/// </summary>
		public int Count => m_dictSqlTraceModel.Count;

		/// <summary>
		/// Null ids and ids with no stored model are ignored, so an identifier stored without a
		/// model stays in place.
		/// </summary>
		public void DeleteModelFromStorage(string traceId)
		{
			if (traceId != null && m_dictSqlTraceModel.ContainsKey(traceId))
			{
				m_dictSqlTraceModel.TryRemove(traceId, out var _);
				m_dictSqlTraceIdentifier.TryRemove(traceId, out var _);
			}
		}
	}
}
