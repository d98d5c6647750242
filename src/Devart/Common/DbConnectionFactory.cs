/*
 * Parses each connection string once and caches the options, keeps one pool group per string (null
 * when pooling is off) and hands out sessions from a pool or newly built. It also caches one
 * metadata factory per server version. Each cache is a Hashtable locked on itself, so lookups in
 * one never wait on another. GetConnection resolves the pool group first, and CreateConnection
 * sets the session's Pool, which later decides whether Release pools or disposes it.
 */
using System;
using System.Collections;
using System.Data.Common;

namespace Devart.Common
{
	/// <summary>
	/// Parses connection strings (once per string), keeps one pool group per pooled connection
	/// string, hands out sessions and caches the metadata factory per server version.
	/// </summary>
	internal abstract class DbConnectionFactory
	{
		private readonly Hashtable m_options = new Hashtable();
		private readonly Hashtable m_poolGroups = new Hashtable();
		private readonly Hashtable m_metaDataFactories = new Hashtable();

		public abstract DbProviderFactory ProviderFactory { get; }

		protected abstract DbConnectionOptions CreateConnectionOptions(string connectionString, DbConnectionOptions previous);

		/// <summary>
		/// Null turns pooling off for these options.
		/// </summary>
		protected abstract DbConnectionPoolOptions CreatePoolOptions(DbConnectionOptions options);

		protected abstract DbMetaDataFactory CreateMetaDataFactory(DbConnectionInternal connectionInternal);

		protected abstract DbConnectionInternal CreateConnectionInternal(DbConnectionOptions options, object poolKey, DbConnectionBase owningObject);

		internal DbConnectionOptions GetConnectionOptions(string connectionString, DbConnectionOptions previous)
		{
			lock (m_options)
			{
				// The key is the exact string, so two strings that differ only in spacing or key
				// order are parsed and stored separately. The previous options are used only on
				// the first parse of a string.
				DbConnectionOptions options = (DbConnectionOptions)m_options[connectionString];
				if (options == null)
				{
					options = CreateConnectionOptions(connectionString, previous);
					m_options[connectionString] = options;
				}
				return options;
			}
		}

		/// <summary>
		/// The pool group of a connection string; null when its options turn pooling off.
		/// </summary>
		private DbConnectionPoolGroup GetPoolGroup(string connectionString, DbConnectionOptions options)
		{
			lock (m_poolGroups)
			{
				// ContainsKey is used instead of a null check because a null group is stored for
				// strings whose options turn pooling off, and that answer is cached too.
				if (m_poolGroups.ContainsKey(connectionString))
					return (DbConnectionPoolGroup)m_poolGroups[connectionString];
				DbConnectionPoolOptions poolOptions = CreatePoolOptions(options);
				DbConnectionPoolGroup group = poolOptions == null ? null : new DbConnectionPoolGroup(this, poolOptions);
				m_poolGroups[connectionString] = group;
				return group;
			}
		}

		/// <summary>
		/// A session for the owner: from the pool when pooling is on, otherwise a new one.
		/// </summary>
		internal DbConnectionInternal GetConnection(DbConnectionBase owner, string connectionString, DbConnectionOptions options)
		{
			DbConnectionPoolGroup group = GetPoolGroup(connectionString, options);
			// With pooling off, the new session has a null Pool, so Release disposes it instead of
			// pooling it.
			if (group == null)
				return CreateConnection(null, options, owner);
			return group.GetPool(options).GetConnection(owner);
		}

		internal DbConnectionInternal CreateConnection(DbConnectionPool pool, DbConnectionOptions options, DbConnectionBase owner)
		{
			DbConnectionInternal connection = CreateConnectionInternal(options, pool, owner);
			connection.Pool = pool;
			return connection;
		}

		internal bool IsConnectionAlive(DbConnectionInternal connection)
		{
			return connection.IsConnectionAlive();
		}

		internal DbMetaDataFactory GetMetaDataFactory(DbConnectionInternal connection)
		{
			// Sessions to servers of the same version share one factory. On a closed placeholder,
			// ServerVersion throws before the lock is taken.
			string key = connection.ServerVersion;
			lock (m_metaDataFactories)
			{
				DbMetaDataFactory factory = (DbMetaDataFactory)m_metaDataFactories[key];
				if (factory == null)
				{
					factory = CreateMetaDataFactory(connection);
					m_metaDataFactories[key] = factory;
				}
				return factory;
			}
		}

		public void ClearAllPools()
		{
			ArrayList groups;
			lock (m_poolGroups)
			{
				// The groups are copied under the lock and cleared outside it, so other threads
				// can look up groups meanwhile. Null entries are the strings with pooling off.
				groups = new ArrayList(m_poolGroups.Values);
			}
			foreach (DbConnectionPoolGroup group in groups)
			{
				if (group != null)
					group.Clear(true);
			}
		}

		public void ClearPool(DbConnectionBase connection)
		{
			DbConnectionPoolGroup group;
			lock (m_poolGroups)
			{
				// The lookup uses the string as it was set on the connection, the same key
				// GetConnection used.
				group = (DbConnectionPoolGroup)m_poolGroups[connection.ConnectionStringKey];
			}
			if (group != null)
				group.Clear(true);
		}
	}
}
