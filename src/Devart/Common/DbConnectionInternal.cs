using System;
using System.Data;
using System.Data.Common;
using System.Transactions;

namespace Devart.Common
{
	/// <summary>
	/// One physical session. The public connection that uses it is its owner (held weakly); a
	/// pooled session goes back to its pool on Close instead of being disposed.
	/// </summary>
	internal abstract class DbConnectionInternal : IDisposable
	{
		/// <summary>
		/// The options the session was made for; derived constructors assign it.
		/// </summary>
		protected DbConnectionOptions options;
		/// <summary>
		/// The owning connection; null while the session is idle in its pool or waiting for its
		/// transaction to end after a deferred close.
		/// </summary>
		protected WeakReference weakTarget;

		private DbConnectionPool m_pool;
		private readonly DateTime m_createTime = DateTime.UtcNow;
		private bool m_broken;
		private bool m_doomed;
		private int m_uses;
		private bool m_closedAndDeferred;
		private bool m_inPool;
		private Transaction m_transaction;
		private Transaction m_lastTransaction;

		#region Properties

		public DbConnectionOptions ConnectionOptions
		{
			get { return options; }
		}

		public object Owner
		{
			get { return Utils.GetWeakTarget(weakTarget); }
		}

		public DbConnectionPool Pool
		{
			get { return m_pool; }
			internal set { m_pool = value; }
		}

		internal DateTime CreateTime
		{
			get { return m_createTime; }
		}

		/// <summary>
		/// Set by the pool when the session must be destroyed instead of pooled on its return.
		/// </summary>
		internal bool IsDoomed
		{
			get { return m_doomed; }
			set { m_doomed = value; }
		}

		/// <summary>
		/// True while the session is idle in its pool.
		/// </summary>
		internal bool InPool
		{
			get { return m_inPool; }
			set { m_inPool = value; }
		}

		/// <summary>
		/// Times the pool handed the session out since the last pruning pass.
		/// </summary>
		internal int Uses
		{
			get { return m_uses; }
			set { m_uses = value; }
		}

		/// <summary>
		/// The session is in use but its owner was collected without closing it.
		/// </summary>
		internal bool IsEmancipated
		{
			get { return !m_inPool && weakTarget != null && Owner == null && !m_closedAndDeferred && m_transaction == null; }
		}

		internal bool CanBePooled
		{
			get { return !m_broken && State == ConnectionState.Open; }
		}

		internal bool ConnectionIsClosedAndDeffered
		{
			get { return m_closedAndDeferred; }
			set { m_closedAndDeferred = value; }
		}

		/// <summary>
		/// The System.Transactions transaction the session is enlisted in, until it ends.
		/// </summary>
		internal Transaction Transaction
		{
			get { return m_transaction; }
		}

		/// <summary>
		/// The ended transaction the session was enlisted in, while it is still the ambient one
		/// (its scope is not disposed yet).
		/// </summary>
		internal Transaction LastTransaction
		{
			get
			{
				Transaction last = m_lastTransaction;
				if (last != null && !last.Equals(Transaction.Current))
				{
					m_lastTransaction = null;
					return null;
				}
				return last;
			}
		}

		public virtual string ServerVersion
		{
			get { throw new InvalidOperationException(ErrorMessages.GetString("ConnMustOpen")); }
		}

		/// <summary>
		/// A closed connection has no normalized version (callers catch NotSupportedException).
		/// </summary>
		public virtual string ServerVersionNormalized
		{
			get { throw new NotSupportedException(); }
		}

		public abstract ConnectionState State { get; }

		protected virtual bool ShouldEnlist
		{
			get { return false; }
		}

		/// <summary>
		/// True: an enlistment commits in one phase; false: it prepares first (two-phase).
		/// </summary>
		public virtual bool SupportsLocalTransaction
		{
			get { return true; }
		}

		#endregion

		#region Open and close

		/// <summary>
		/// Attaches the session to its owner and opens it (a pooled session may already be connected).
		/// </summary>
		internal void OpenConnection(DbConnectionBase owner)
		{
			SetSessionOwner(owner);
			SetOwnerState(owner);
			Open();
		}

		/// <summary>
		/// Enlists in the ambient transaction when the options ask for it.
		/// </summary>
		protected virtual void Open()
		{
			if (ShouldEnlist)
			{
				Transaction current = Transaction.Current;
				if (current != null)
					Enlist(current);
			}
		}

		/// <summary>
		/// Detaches the session from its owner and hands it back to its pool, or disposes it.
		/// </summary>
		public virtual void Close()
		{
			DbConnectionBase owner = Owner as DbConnectionBase;
			Utils.SetWeakTarget(ref weakTarget, null);
			if (owner != null && owner.InnerConnection == this)
				owner.SetInnerConnection(DbConnectionClosed.Closed, true);
			Release();
		}

		internal void Release()
		{
			if (m_pool != null)
				m_pool.PutObject(this);
			else
				Dispose();
		}

		/// <summary>
		/// Called by the pool before an idle session is kept.
		/// </summary>
		internal void DeactivateConnection()
		{
			ClearPending();
			Deactivate();
		}

		protected virtual void Deactivate()
		{
			m_transaction = null;
			m_lastTransaction = null;
		}

		protected virtual void ClearPending()
		{
		}

		protected virtual void SetOwnerState(object state)
		{
		}

		internal void SetSessionOwner(object owner)
		{
			Utils.SetWeakTarget(ref weakTarget, owner);
		}

		internal void MarkAsBroken()
		{
			m_broken = true;
		}

		/// <summary>
		/// Hides the password in the owner's ConnectionString from now on.
		/// </summary>
		internal void HidePassword()
		{
			((DbConnectionBase)Owner).HidePassword = true;
		}

		/// <summary>
		/// Used by pool validation; a session is alive while it is open.
		/// </summary>
		protected internal virtual bool IsConnectionAlive()
		{
			return State == ConnectionState.Open;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion

		#region Transactions

		public virtual DbTransaction BeginTransaction(System.Data.IsolationLevel isolationLevel)
		{
			throw new InvalidOperationException(ErrorMessages.GetString("ConnMustOpen"));
		}

		public virtual void BeginTransaction(Guid transactionId, System.Transactions.IsolationLevel isolationLevel)
		{
			throw new NotSupportedException();
		}

		public virtual void PrepareCommit()
		{
			throw new NotSupportedException();
		}

		public virtual void Commit()
		{
			throw new NotSupportedException();
		}

		public virtual void Rollback()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Enlists the session (fresh or deactivated, so in no transaction) in a System.Transactions
		/// transaction and begins a server transaction for it.
		/// </summary>
		private void Enlist(Transaction transaction)
		{
			m_transaction = transaction;
			m_lastTransaction = null;
			if (SupportsLocalTransaction)
				transaction.EnlistVolatile(new LocalEnlistment(this), EnlistmentOptions.None);
			else
				transaction.EnlistVolatile(new TwoPhaseEnlistment(this), EnlistmentOptions.None);
			BeginTransaction(transaction.TransactionInformation.DistributedIdentifier, transaction.IsolationLevel);
		}

		/// <summary>
		/// Runs after the transaction ended: a close deferred until now is completed, otherwise the
		/// session stays with its owner outside any transaction.
		/// </summary>
		private void TransactionEnded()
		{
			if (m_closedAndDeferred)
			{
				m_closedAndDeferred = false;
				Release();
				return;
			}
			m_lastTransaction = m_transaction;
			m_transaction = null;
		}

		/// <summary>
		/// Two-phase enlistment: Prepare runs PrepareCommit (PREPARE TRANSACTION), then Commit or
		/// Rollback finishes the prepared transaction.
		/// </summary>
		private class TwoPhaseEnlistment : IEnlistmentNotification
		{
			protected readonly DbConnectionInternal connection;

			public TwoPhaseEnlistment(DbConnectionInternal connection)
			{
				this.connection = connection;
			}

			public virtual void Prepare(PreparingEnlistment preparingEnlistment)
			{
				try
				{
					connection.PrepareCommit();
				}
				catch (Exception ex)
				{
					RollbackAfterFailure();
					preparingEnlistment.ForceRollback(ex);
					return;
				}
				preparingEnlistment.Prepared();
			}

			public void Commit(Enlistment enlistment)
			{
				try
				{
					connection.Commit();
				}
				finally
				{
					connection.TransactionEnded();
					enlistment.Done();
				}
			}

			public void Rollback(Enlistment enlistment)
			{
				try
				{
					connection.Rollback();
				}
				finally
				{
					connection.TransactionEnded();
					enlistment.Done();
				}
			}

			public void InDoubt(Enlistment enlistment)
			{
				connection.TransactionEnded();
				enlistment.Done();
			}

			/// <summary>
			/// After a failed prepare or commit: rolls back what it can and ends the transaction.
			/// </summary>
			protected void RollbackAfterFailure()
			{
				try
				{
					connection.Rollback();
				}
				catch
				{
				}
				finally
				{
					connection.TransactionEnded();
				}
			}
		}

		/// <summary>
		/// Single-phase enlistment: the only participant commits with a plain COMMIT; with other
		/// participants it votes prepared without preparing on the server.
		/// </summary>
		private sealed class LocalEnlistment : TwoPhaseEnlistment, ISinglePhaseNotification
		{
			public LocalEnlistment(DbConnectionInternal connection)
				: base(connection)
			{
			}

			public override void Prepare(PreparingEnlistment preparingEnlistment)
			{
				preparingEnlistment.Prepared();
			}

			public void SinglePhaseCommit(System.Transactions.SinglePhaseEnlistment singlePhaseEnlistment)
			{
				try
				{
					connection.Commit();
				}
				catch (Exception ex)
				{
					RollbackAfterFailure();
					singlePhaseEnlistment.Aborted(ex);
					return;
				}
				connection.TransactionEnded();
				singlePhaseEnlistment.Committed();
			}
		}

		#endregion
	}

	/// <summary>
	/// Stands in for the session of a closed connection. Deferred marks a connection closed
	/// inside a transaction scope whose session waits for the transaction to end.
	/// </summary>
	internal sealed class DbConnectionClosed : DbConnectionInternal
	{
		internal static readonly DbConnectionInternal Closed = new DbConnectionClosed();
		internal static readonly DbConnectionInternal Deferred = new DbConnectionClosed();

		private DbConnectionClosed()
		{
		}

		public override ConnectionState State
		{
			get { return ConnectionState.Closed; }
		}

		public override void Close()
		{
		}
	}
}
