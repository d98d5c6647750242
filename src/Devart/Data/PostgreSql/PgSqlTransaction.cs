using System;
using System.Data;
using System.Runtime.InteropServices;

using Devart.Common;
using Devart.Data.PostgreSql;

namespace Devart.Data.PostgreSql
{
	[ComVisible(true)]
	public class PgSqlTransaction : DbTransactionBase
	{
		#region Private Fields

		/// <summary>
		/// Connection
		/// </summary>
        private PgSqlConnection m_connection;
		/// <summary>
		/// Transaction's isolation level
		/// </summary>
		private IsolationLevel m_isolationLevel;
		/// <summary>
		/// Flag to indicate if the transaction is still active and may still
		/// be committed or aborted.
		/// </summary>
		private bool m_ownsConnection;

		#endregion

		#region Constructors

        /// <summary>
        /// Unspecified means no SET TRANSACTION command is sent, so the server's default level
        /// applies.
        /// </summary>
        internal PgSqlTransaction(PgSqlConnection connection)
			: this(connection, IsolationLevel.Unspecified)
		{
		}

        internal PgSqlTransaction(PgSqlConnection connection, IsolationLevel lvl)
		{
            m_connection = connection;
			m_isolationLevel = lvl;

            // A connection enlisted in a System.Transactions transaction cannot also open a local
            // one.
            if (connection.GetInnerConnection().Transaction != null)
            {
				throw new InvalidOperationException("Local transaction can not be started while in a distributed transaction.");
			}

			// set the isolation level, begin the transaction, and set the
			// connection's local reference to this.
			using (PgSqlCommand cmd = new PgSqlCommand(null, connection))
			{
				// Begin the transaction
                cmd.CommandText = "BEGIN";
				cmd.ExecuteNonQuery();

				// Set the isolation level, inside the block: before BEGIN it would only warn (25P01)
				if (lvl != IsolationLevel.Unspecified)
				{
					string level = "";
					switch (lvl)
					{
                        case IsolationLevel.ReadCommitted:
							level = "READ COMMITTED";
							break;
                        case IsolationLevel.Serializable:
							level = "SERIALIZABLE";
							break;
                        case IsolationLevel.RepeatableRead:
						    level = "REPEATABLE READ";						    
						    break;
                        case IsolationLevel.ReadUncommitted:
						    level = "READ UNCOMMITTED";
						    break;
					}
                    cmd.CommandText = "SET TRANSACTION ISOLATION LEVEL " + level;
					try
					{
						cmd.ExecuteNonQuery();
					}
					catch
					{
						// A refused SET leaves the block that BEGIN opened aborted; end it first.
						connection.Rollback();
						throw;
					}
				}
			}

			// Set only after BEGIN succeeds, so a failed BEGIN leaves the connection without a
			// transaction reference and nothing to roll back on dispose.
			m_ownsConnection = true;
			connection.Transaction = this;
		}

		#endregion

		#region Public Methods

        protected override void Dispose(bool disposing)
		{
			// Nothing is sent to the server from the finalizer path.
			if (!disposing)
				return;

            if (Connection != null)
			{
                Connection.Transaction = null;
				// Still true when disposed without a commit, so the open transaction is rolled
				// back here.
				// A lost or closed session took the transaction with it; nothing is sent then.
				if (m_ownsConnection && Connection.InnerConnection.CanBePooled)
				{
                    OnStateChanging(TransactionAction.Rollback, m_connection);
                    Connection.Rollback();
                    OnStateChanged(TransactionAction.Rollback, m_connection);
				}
			}
            // A null connection marks the transaction as completed, so later Commit or Rollback
            // calls fail in CheckTransactionValid and a repeated Dispose does nothing.
            m_connection = null;
		}

		public override void Commit()
		{
			CheckTransactionValid();
            Utils.CheckConnectionOpen(m_connection);
            OnStateChanging(TransactionAction.Commit, m_connection);
            m_connection.Commit();
            OnStateChanged(TransactionAction.Commit, m_connection);
			// Cleared before Dispose(true) so that Dispose does not roll back the transaction that
			// was just committed.
			m_ownsConnection = false;

			Dispose(true);
		}

		public override void Rollback()
		{
			CheckTransactionValid();
            Utils.CheckConnectionOpen(m_connection);
            OnStateChanging(TransactionAction.Rollback, m_connection);
            m_connection.Rollback();
            OnStateChanged(TransactionAction.Rollback, m_connection);
			// Cleared as in Commit, so Dispose does not send a second ROLLBACK.
			m_ownsConnection = false;

			Dispose(true);
		}

		#endregion

		#region Protected Methods 

		private void CheckTransactionValid()
		{
            // A transaction counts as completed once Dispose has cleared the connection.
            if (m_connection == null)
                throw new InvalidOperationException(string.Format("This PgSqlTransaction has completed; it is no longer usable."));
		}

		#endregion

        #region SavePoints

		public void Save(string savePointName)
		{
			PgSqlCommand cmd = new PgSqlCommand("SAVEPOINT " + PgSqlConverter.QuoteIfNeeded(savePointName), m_connection);
			cmd.ExecuteNonQuery();
		}

		public void Rollback(string savePointName)
		{
			PgSqlCommand cmd = new PgSqlCommand("ROLLBACK TO SAVEPOINT " + PgSqlConverter.QuoteIfNeeded(savePointName), m_connection);
			cmd.ExecuteNonQuery();
		}

		public void Release(string savePointName)
		{
			PgSqlCommand cmd = new PgSqlCommand("RELEASE SAVEPOINT " + PgSqlConverter.QuoteIfNeeded(savePointName), m_connection);
			cmd.ExecuteNonQuery();
		}

        #endregion

		#region Properties

		protected override System.Data.Common.DbConnection DbConnection
		{
			get
			{
				return m_connection;
			}
		}

		public override IsolationLevel IsolationLevel
		{
			get
			{
				return m_isolationLevel;
			}
		}

		public PgSqlConnection Connection
		{
			get
			{
				return m_connection;
			}
		}

		#endregion 
	}
}
