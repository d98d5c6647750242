using System;
using System.Collections;
using System.Threading;
using System.Transactions;

namespace Devart.Common
{
	/// <summary>
	/// Sizes and times of the pools made for one connection string (times in seconds, 0 = no
	/// limit).
	/// </summary>
	internal sealed class DbConnectionPoolOptions
	{
		private readonly int m_minPoolSize;
		private readonly int m_maxPoolSize;
		private readonly int m_connectionTimeout;
		private readonly int m_connectionLifetime;
		private readonly bool m_useDeactivate;

		/// <summary>
		/// poolByIdentity and hasTransactionAffinity are taken but not used.
		/// </summary>
		public DbConnectionPoolOptions(bool poolByIdentity, int minPoolSize, int maxPoolSize, int connectionTimeout, int connectionLifetime, bool hasTransactionAffinity, bool useDeactivate)
		{
			m_minPoolSize = minPoolSize;
			m_maxPoolSize = maxPoolSize;
			m_connectionTimeout = connectionTimeout;
			m_connectionLifetime = connectionLifetime;
			m_useDeactivate = useDeactivate;
		}

		public int MinPoolSize
		{
			get { return m_minPoolSize; }
		}

		public int MaxPoolSize
		{
			get { return m_maxPoolSize; }
		}

		public int ConnectionTimeout
		{
			get { return m_connectionTimeout; }
		}

		public int ConnectionLifetime
		{
			get { return m_connectionLifetime; }
		}

		/// <summary>
		/// Sessions are deactivated (pending work cleared, uncompleted transactions rolled back)
		/// before they are kept idle.
		/// </summary>
		public bool UseDeactivate
		{
			get { return m_useDeactivate; }
		}
	}

	/// <summary>
	/// The sessions for one set of connection options. Objects holds every session of the pool,
	/// idle ones are also listed oldest first. When MaxPoolSize sessions are in use, a request
	/// waits up to the connection timeout for one to come back.
	/// </summary>
	internal sealed class DbConnectionPool
	{
		private readonly DbConnectionPoolGroup m_group;
		private readonly DbConnectionOptions m_options;
		private readonly DbConnectionPoolOptions m_poolOptions;
		private readonly ArrayList m_objects = new ArrayList();
		private readonly ArrayList m_idle = new ArrayList();
		private int m_waiting;
		private bool m_shutdown;

		public DbConnectionPool(DbConnectionPoolGroup group, DbConnectionOptions options)
		{
			m_group = group;
			m_options = options;
			m_poolOptions = group.PoolOptions;
		}

		public DbConnectionOptions ConnectionOptions
		{
			get { return m_options; }
		}

		/// <summary>
		/// Every session of the pool, in use or idle; it is also the pool's lock.
		/// </summary>
		public ArrayList Objects
		{
			get { return m_objects; }
		}

		public int TotalCount
		{
			get { lock (m_objects) return m_objects.Count; }
		}

		/// <summary>
		/// The number of idle sessions.
		/// </summary>
		public int Count
		{
			get { lock (m_objects) return m_idle.Count; }
		}

		public int MinPoolSize
		{
			get { return m_poolOptions.MinPoolSize; }
		}

		/// <summary>
		/// Hands out an idle session (the most recently returned first) or creates one; when the
		/// pool is full, waits for a returned session until the connection timeout ends.
		/// </summary>
		internal DbConnectionInternal GetConnection(DbConnectionBase owner)
		{
			int timeout = m_poolOptions.ConnectionTimeout;
			DateTime deadline = DateTime.UtcNow.AddSeconds(timeout);
			bool revived;
			lock (m_objects)
			{
				revived = m_shutdown;
				m_shutdown = false;
			}
			if (revived)
				m_group.AddPool(this);

			lock (m_objects)
			{
				FillToMinimum();
				while (true)
				{
					while (m_idle.Count > 0)
					{
						DbConnectionInternal idle = (DbConnectionInternal)m_idle[m_idle.Count - 1];
						m_idle.RemoveAt(m_idle.Count - 1);
						idle.InPool = false;
						// With Validate Connection an idle session is asked whether its server is
						// still there before it is handed out.
						if (idle.IsDoomed || IsExpired(idle) || !idle.CanBePooled || !m_group.ValidateConnection(idle, m_options.ValidateConnection))
						{
							m_objects.Remove(idle);
							m_group.DisposeConnection(idle);
							continue;
						}
						idle.SetSessionOwner(owner);
						idle.Uses++;
						return idle;
					}

					if (m_objects.Count < m_poolOptions.MaxPoolSize)
					{
						DbConnectionInternal created = (DbConnectionInternal)m_group.CreateConnection(this, owner);
						created.SetSessionOwner(owner);
						created.Uses++;
						m_objects.Add(created);
						return created;
					}

					int wait = Timeout.Infinite;
					if (timeout > 0)
					{
						wait = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
						if (wait <= 0)
							throw new InvalidOperationException(string.Format("Connection pool timeout: all {0} pooled connections are in use.", m_poolOptions.MaxPoolSize));
					}
					m_waiting++;
					try
					{
						Monitor.Wait(m_objects, wait);
					}
					finally
					{
						m_waiting--;
					}
				}
			}
		}

		/// <summary>
		/// Opens sessions (without an owner, outside any ambient transaction) until the pool holds
		/// MinPoolSize; they wait idle. A failure ends the filling: the caller's own session
		/// reports it. Called under the pool lock.
		/// </summary>
		private void FillToMinimum()
		{
			while (m_objects.Count < m_poolOptions.MinPoolSize)
			{
				DbConnectionInternal created = (DbConnectionInternal)m_group.CreateConnection(this, null);
				try
				{
					using (new TransactionScope(TransactionScopeOption.Suppress))
						created.OpenConnection(null);
				}
				catch
				{
					m_group.DisposeConnection(created);
					return;
				}
				m_objects.Add(created);
				created.InPool = true;
				m_idle.Insert(0, created);
			}
		}

		/// <summary>
		/// Takes back a session whose owner closed it (or was collected). Returns false when the
		/// session was destroyed instead of kept idle.
		/// </summary>
		public bool PutObject(DbConnectionInternal connection)
		{
			bool keep = connection.CanBePooled && !connection.IsDoomed && !IsExpired(connection);
			if (keep && m_poolOptions.UseDeactivate)
			{
				try
				{
					connection.DeactivateConnection();
				}
				catch
				{
					keep = false;
				}
			}

			lock (m_objects)
			{
				if (keep && m_objects.Contains(connection))
				{
					if (!connection.InPool)
					{
						connection.InPool = true;
						m_idle.Add(connection);
					}
				}
				else
				{
					keep = false;
					m_objects.Remove(connection);
				}
				Monitor.PulseAll(m_objects);
			}

			if (!keep)
				m_group.DisposeConnection(connection);
			return keep;
		}

		/// <summary>
		/// Returns a session taken with PeekObject to the idle list.
		/// </summary>
		public void PutObject(object connection, int lastTransmitted)
		{
			DbConnectionInternal conn = (DbConnectionInternal)connection;
			if (IsExpired(conn))
			{
				RemoveObject(conn);
				return;
			}
			lock (m_objects)
			{
				conn.Uses = lastTransmitted;
				conn.InPool = true;
				m_idle.Add(conn);
				Monitor.PulseAll(m_objects);
			}
		}

		/// <summary>
		/// Removes a session from the pool and disposes it.
		/// </summary>
		public void RemoveObject(object connection)
		{
			DbConnectionInternal conn = (DbConnectionInternal)connection;
			lock (m_objects)
			{
				m_objects.Remove(conn);
				m_idle.Remove(conn);
				conn.InPool = false;
				Monitor.PulseAll(m_objects);
			}
			m_group.DisposeConnection(conn);
		}

		/// <summary>
		/// Takes the oldest idle session out of the idle list for a pruning check; lastTransmitted
		/// is how often it was handed out since the last pass. Null when no idle session is left.
		/// </summary>
		public object PeekObject(int usedConnections, int waitingRequests, out int lastTransmitted)
		{
			lock (m_objects)
			{
				lastTransmitted = 0;
				if (m_idle.Count == 0)
					return null;
				DbConnectionInternal conn = (DbConnectionInternal)m_idle[0];
				m_idle.RemoveAt(0);
				conn.InPool = false;
				lastTransmitted = conn.Uses;
				return conn;
			}
		}

		/// <summary>
		/// poolCount is the number of sessions past their lifetime that are not doomed yet.
		/// </summary>
		public void EnqueueStatistics(out int usedConnections, out int availableConnections, out int waitingRequests, out int poolCount)
		{
			lock (m_objects)
			{
				availableConnections = m_idle.Count;
				usedConnections = m_objects.Count - m_idle.Count;
				waitingRequests = m_waiting;
				poolCount = 0;
				foreach (DbConnectionInternal conn in m_objects)
				{
					if (!conn.IsDoomed && IsExpired(conn))
						poolCount++;
				}
			}
		}

		/// <summary>
		/// Dooms the next session past its lifetime: it is destroyed when it comes back.
		/// </summary>
		public void DoomObject()
		{
			lock (m_objects)
			{
				foreach (DbConnectionInternal conn in m_objects)
				{
					if (!conn.IsDoomed && IsExpired(conn))
					{
						conn.IsDoomed = true;
						return;
					}
				}
			}
		}

		public bool NeedValidateOnPruneConnPool()
		{
			return m_options.ValidateConnection;
		}

		/// <summary>
		/// Ends a pruning pass: the hand-out counts start again.
		/// </summary>
		public void PoolValidated()
		{
			lock (m_objects)
			{
				foreach (DbConnectionInternal conn in m_objects)
					conn.Uses = 0;
			}
		}

		/// <summary>
		/// Destroys the idle sessions; forced also dooms those in use, so they are destroyed when
		/// they come back. The group spreads retryTimeMs between its pools; this pool acts at once.
		/// </summary>
		public void Clear(int retryTimeMs, bool forced)
		{
			ArrayList idle;
			lock (m_objects)
			{
				idle = new ArrayList(m_idle);
				m_idle.Clear();
				foreach (DbConnectionInternal conn in idle)
				{
					conn.InPool = false;
					m_objects.Remove(conn);
				}
				if (forced)
				{
					foreach (DbConnectionInternal conn in m_objects)
						conn.IsDoomed = true;
				}
				Monitor.PulseAll(m_objects);
			}
			foreach (DbConnectionInternal conn in idle)
				m_group.DisposeConnection(conn);
		}

		/// <summary>
		/// An empty pool shuts down; it comes back into its group when used again.
		/// </summary>
		public bool Shutdown()
		{
			lock (m_objects)
			{
				if (m_objects.Count != 0)
					return false;
				m_shutdown = true;
				return true;
			}
		}

		private bool IsExpired(DbConnectionInternal connection)
		{
			int lifetime = m_poolOptions.ConnectionLifetime;
			return lifetime > 0 && (DateTime.UtcNow - connection.CreateTime).TotalSeconds > lifetime;
		}
	}
}
