/*
 * Owns the connection pools that share one connection factory and keeps them tidy in the
 * background. GetPool looks up a pool with equal connection options among weak references, and
 * creates and registers one when none is alive; m_poolCollection holds the strong references that
 * the timer walks. The timer fires first after a minute and then every thirty seconds. Each tick
 * prunes every pool, shuts down and drops pools with no connections, and sweeps dead weak
 * references. Clear hands every pool a random retry delay.
 */
using System;
using System.Collections;
using System.Threading;

namespace Devart.Common
{
	internal class DbConnectionPoolGroup
	{
		/// <summary>
		/// A fixed seed makes the sequence of delays repeat from one process start to the next.
		/// </summary>
		private static readonly Random RetryRandom = new Random(934265);

		private const int PruningDueTime = 60 * 1000; // one minute
		private const int PruningPeriod = 30 * 1000; // thirty seconds
		private const int MinRetryTime = 10 * 1000;
		private const int MaxRetryTime = 40 * 1000;
		private readonly DbConnectionPoolOptions m_PoolOptions;
		private readonly DbConnectionFactory m_ConnectionFactory;
		/// <summary>
		/// Weak references to every pool GetPool created, searched on lookup; an entry is removed
		/// only by the timer sweep, once its target is collected.
		/// </summary>
		private readonly ArrayList m_objectList;
		private readonly ArrayList m_poolCollection;
		private readonly Timer m_timer;
		/// <summary>
		/// Nonzero while a prune is running; it is checked at the start of each timer tick.
		/// </summary>
		private int m_cleanUpinProgress;

		public DbConnectionPoolGroup(DbConnectionFactory connectionFactory, DbConnectionPoolOptions poolOptions)
		{
			m_PoolOptions = poolOptions;
			m_ConnectionFactory = connectionFactory;
			m_objectList = new ArrayList();
			m_poolCollection = new ArrayList();
			m_timer = CreatePruningTimer();
		}

		public DbConnectionPoolOptions PoolOptions
		{
			get { return m_PoolOptions; }
		}
		public DbConnectionFactory ConnectionFactory
		{
			get { return m_ConnectionFactory; }
		}

		public void Clear(bool forced)
		{
			lock (m_poolCollection)
			{
				foreach (DbConnectionPool pool in m_poolCollection)
				{
					// Each pool gets its own delay between 10 and 40 seconds (the upper bound is
					// exclusive), so the pools do not all retry at the same moment.
					// Random is not thread-safe and is shared by every pool group, so it is locked.
					int retryTime;
					lock (RetryRandom)
						retryTime = RetryRandom.Next(MinRetryTime, MaxRetryTime);
					pool.Clear(retryTime, forced);
				}
			}
		}

		private Timer CreatePruningTimer()
		{
			return new Timer(new TimerCallback(PruneConnectionPoolGroups), null, PruningDueTime, PruningPeriod);
		}

		/// <summary>
		/// Searches a snapshot copied under the lock, so the lock is not held during the Equals
		/// calls; returns null instead of creating a pool.
		/// </summary>
		internal DbConnectionPool FindPool(DbConnectionOptions options)
		{
			DbConnectionPool[] pools;
			lock (m_poolCollection)
			{
				pools = new DbConnectionPool[m_poolCollection.Count];
				m_poolCollection.CopyTo(pools, 0);
			}

			foreach (DbConnectionPool pool in pools)
			{
				if (pool.ConnectionOptions.Equals(options))
				{
					return pool;
				}
			}
			return null;
		}

		internal DbConnectionPool GetPool(DbConnectionOptions options)
		{
			// Lookup and creation share one lock, so two callers with equal options get the same
			// pool. A failure while reading a weak target only skips that entry.
			lock (m_objectList)
			{
				foreach (WeakReference weak in m_objectList)
				{
					if (weak.IsAlive)
					{
						try
						{
							DbConnectionPool pool = (DbConnectionPool)weak.Target;
							if (pool != null)
							{
								if (pool.ConnectionOptions.Equals(options))
								{
									return pool;
								}
							}
						}
						catch { }
					}
				}

				DbConnectionPool newPool = new DbConnectionPool(this, options);
				m_objectList.Add(new WeakReference(newPool));
				AddPool(newPool);
				return newPool;
			}
		}

		private void PruneConnectionPoolGroups(object state)
		{
			// A tick that finds a prune running does nothing; the finally block brings the counter
			// back down even if pruning throws.
			if (0 == m_cleanUpinProgress)
			{
				Interlocked.Increment(ref m_cleanUpinProgress);
				try
				{
					// First, walk the pool collection and prune each pool

					DbConnectionPool[] pools;
					lock (m_poolCollection)
					{
						pools = new DbConnectionPool[m_poolCollection.Count];
						m_poolCollection.CopyTo(pools, 0);
					}

					foreach (DbConnectionPool pool in pools)
					{
						Prune(pool);
						if (0 == pool.TotalCount)
						{
							// when the connection pool has no live objects, dispose of it
							lock (m_poolCollection)
							{
								// The pool leaves the collection only if Shutdown reports true.
								if (pool.Shutdown())
								{
									m_poolCollection.Remove(pool);
								}
							}
						}
					}

					lock (m_objectList)
					{
						int i = 0;
						// i advances only when an entry is kept, because RemoveAt shifts the next
						// entry into slot i.
						while (i < m_objectList.Count)
						{
							WeakReference wr = (WeakReference)m_objectList[i];
							if (!wr.IsAlive)
							{
								m_objectList.RemoveAt(i); // remove from collection
							}
							else
							{
								i++;
							}
						}
					}
				}
				finally
				{
					Interlocked.Decrement(ref m_cleanUpinProgress);
				}
			}
		}

		private void Prune(DbConnectionPool pool)
		{
			ArrayList connections = pool.Objects;
			lock (connections)
			{
				int i = 0;
				while (i < connections.Count)
				{
					DbConnectionInternal connection = (DbConnectionInternal)connections[i];

					// Try to check all free connections which are emancipated
					if (connection.IsEmancipated)
					{
						connection.SetSessionOwner(null);
						if (connection.CanBePooled)
						{
							// After a failed PutObject or a RemoveObject, i is not advanced, so
							// whatever then sits at index i is examined next.
							if (!pool.PutObject(connection))
							{
								continue;
							}
						}
						else
						{
							pool.RemoveObject(connection);
							continue;
						}
					}
					i++;
				}
			}

			int usedConnections;
			int availableConnections;
			int waitingRequests;
			int poolCount;

			pool.EnqueueStatistics(out usedConnections, out availableConnections, out waitingRequests, out poolCount);

			int connectionCount = pool.Count;
			int removedCount = 0;

			// The count taken beforehand bounds the loop, so at most that many connections are
			// peeked even though valid ones are put back.
			for (int i = 0; i < connectionCount; ++i)
			{
				int lastTransmitted;
				Object connection = pool.PeekObject(usedConnections, waitingRequests, out lastTransmitted);

				if (null == connection)
				{	// we reached the end of the session objects
					break;
				}

				// Example: lastTransmitted 3 with 5 available gives -2, so the connection is
				// removed while the pool is above MinPoolSize; otherwise it is kept only if
				// validation passes.
				if (lastTransmitted - availableConnections <= 0
					&& pool.TotalCount > pool.MinPoolSize)
				{
					pool.RemoveObject(connection);
					removedCount++;
				}
				else
				{
					if (ValidateConnection(connection, pool.NeedValidateOnPruneConnPool()))
					{
						pool.PutObject(connection, lastTransmitted);
					}
					else
					{	// we know this connection is invalid
						pool.RemoveObject(connection);
						removedCount++;
					}
				}
			}

			// Example: poolCount 4 and one removal doom 3 objects; when removals reach poolCount,
			// none are doomed.
			if (removedCount < poolCount)
			{
				poolCount -= removedCount;
				for (int i = 0; i < poolCount; ++i)
				{
					pool.DoomObject();
				}
			}

			pool.PoolValidated();
		}

		internal void AddPool(DbConnectionPool item)
		{
			lock (m_poolCollection)
			{
				m_poolCollection.Add(item);
			}
		}

		internal bool ValidateConnection(object obj, bool needValidate)
		{
			// With needValidate false, every connection counts as valid without asking the
			// factory.
			return (!needValidate || m_ConnectionFactory.IsConnectionAlive((DbConnectionInternal)obj));
		}

		internal object CreateConnection(DbConnectionPool pool, DbConnectionBase owner)
		{
			return m_ConnectionFactory.CreateConnection(pool, pool.ConnectionOptions, owner);
		}

		internal void DisposeConnection(object obj)
		{
			// Errors from Dispose are swallowed so cleanup keeps going.
			try
			{
				((DbConnectionInternal)obj).Dispose();
			}
			catch { }
		}
	}
}
