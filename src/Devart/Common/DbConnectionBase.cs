using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace Devart.Common
{
	/// <summary>
	/// A public connection: it parses its connection string through the factory and, while open,
	/// holds a session (InnerConnection) from the factory or its pool. While closed, InnerConnection
	/// is a DbConnectionClosed placeholder.
	/// </summary>
	public abstract class DbConnectionBase : DbConnection
	{
		private const int CommandTag = 1;
		private const int ReaderTag = 2;

		private readonly DbConnectionFactory m_factory;
		private string m_connectionString = "";
		private DbConnectionOptions m_options;
		private bool m_hidePassword;
		private DbConnectionInternal m_inner = DbConnectionClosed.Closed;
		private readonly DbReferenceCollection m_references = new DbReferenceCollection();
		private readonly ILocalFailoverManager m_localFailoverManager;
		private bool m_localFailover;
		private object m_owner;
		private string m_name = "";

		internal DbConnectionBase(DbConnectionFactory factory)
		{
			m_factory = factory;
			m_localFailoverManager = new LocalFailoverManager(this);
		}

		/// <summary>
		/// A closed copy with the same connection settings.
		/// </summary>
		protected DbConnectionBase(DbConnectionBase source)
			: this(source.m_factory)
		{
			m_connectionString = source.m_connectionString;
			m_options = source.m_options;
			m_hidePassword = source.m_hidePassword;
		}

		#region Properties

		internal DbConnectionInternal InnerConnection
		{
			get { return m_inner; }
		}

		internal DbConnectionOptions ConnectionOptions
		{
			get { return m_options; }
		}

		internal ILocalFailoverManager LocalFailoverManager
		{
			get { return m_localFailoverManager; }
		}

		/// <summary>
		/// The connection string as it was set; the key of the pool group.
		/// </summary>
		internal string ConnectionStringKey
		{
			get { return m_connectionString; }
		}

		/// <summary>
		/// Set after an open when the options do not persist security info: ConnectionString then
		/// leaves the password out.
		/// </summary>
		internal bool HidePassword
		{
			get { return m_hidePassword; }
			set { m_hidePassword = value; }
		}

		public override string ConnectionString
		{
			get { return m_options == null ? "" : m_options.UsersConnectionString(m_hidePassword); }
			set
			{
				string connectionString = value ?? "";
				m_options = connectionString.Length == 0 ? null : m_factory.GetConnectionOptions(connectionString, m_options);
				m_connectionString = connectionString;
				m_hidePassword = false;
			}
		}

		public override ConnectionState State
		{
			get { return m_inner.State; }
		}

		/// <summary>
		/// Setting Open opens the connection, setting Closed closes it.
		/// </summary>
		protected ConnectionState ConnectionStateInternal
		{
			get { return State; }
			set
			{
				if (value == ConnectionState.Open)
					Open();
				else if (value == ConnectionState.Closed)
					Close();
			}
		}

		public override string ServerVersion
		{
			get { return m_inner.ServerVersion; }
		}

		public override string Database
		{
			get { return DatabaseInternal; }
		}

		protected abstract string DatabaseInternal { get; set; }

		public override int ConnectionTimeout
		{
			get { return ConnectionTimeoutInternal; }
		}

		protected abstract int ConnectionTimeoutInternal { get; }

		/// <summary>
		/// Enables the ConnectionLost event and the reconnect after a lost connection.
		/// </summary>
		public bool LocalFailover
		{
			get { return m_localFailover; }
			set { m_localFailover = value; }
		}

		public event ConnectionLostEventHandler ConnectionLost;

		public object Owner
		{
			get { return m_owner; }
			set { m_owner = value; }
		}

		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		/// <summary>
		/// True when the connection is used by NHibernate (called from its assemblies).
		/// </summary>
		internal bool IsNHibernate
		{
			get
			{
				foreach (StackFrame frame in new StackTrace(false).GetFrames())
				{
					System.Reflection.MethodBase method = frame.GetMethod();
					if (method != null && method.DeclaringType != null && method.DeclaringType.Assembly.GetName().Name.StartsWith("NHibernate", StringComparison.Ordinal))
						return true;
				}
				return false;
			}
		}

		#endregion

		#region Open and close

		public override void Open()
		{
			// A session that is still attached (e.g. one whose socket broke) is given back first.
			if (!(m_inner is DbConnectionClosed))
				Close();
			if (m_options == null)
				throw new InvalidOperationException("The ConnectionString property has not been initialized.");

			DbConnectionInternal inner = m_factory.GetConnection(this, m_connectionString, m_options);
			m_inner = inner;
			try
			{
				inner.OpenConnection(this);
			}
			catch
			{
				m_inner = DbConnectionClosed.Closed;
				inner.MarkAsBroken();
				inner.Release();
				throw;
			}
			OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
		}

		/// <summary>
		/// Closes the open readers, then hands the session back (the session detaches itself
		/// through SetInnerConnection).
		/// </summary>
		public override void Close()
		{
			if (m_inner is DbConnectionClosed)
				return;
			try
			{
				m_references.Notify(0, ReaderTag, m_inner);
			}
			finally
			{
				// A reader may have closed the connection already.
				m_inner.Close();
			}
		}

		internal void SetInnerConnection(DbConnectionInternal to, bool raiseStateChange)
		{
			bool wasOpen = !(m_inner is DbConnectionClosed);
			m_inner = to;
			if (raiseStateChange && wasOpen && to is DbConnectionClosed)
				OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
			base.Dispose(disposing);
		}

		#endregion

		#region Commands, readers, transactions, schema

		protected override DbCommand CreateDbCommand()
		{
			DbCommand command = m_factory.ProviderFactory.CreateCommand();
			command.Connection = this;
			return command;
		}

		protected override DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel)
		{
			return m_inner.BeginTransaction(isolationLevel);
		}

		internal void AddCommand(DbCommand command)
		{
			m_references.Add(command, CommandTag);
		}

		internal void RemoveCommand(DbCommand command)
		{
			m_references.Remove(command);
		}

		internal void AddDataReader(DbDataReader reader)
		{
			m_references.Add(reader, ReaderTag);
		}

		internal void ReleaseReader(DbDataReader reader)
		{
			m_references.Remove(reader);
		}

		public override DataTable GetSchema()
		{
			return GetSchema(DbMetaDataCollectionNames.MetaDataCollections, null);
		}

		public override DataTable GetSchema(string collectionName)
		{
			return GetSchema(collectionName, null);
		}

		/// <summary>
		/// On a closed connection the placeholder's ServerVersion throws InvalidOperationException.
		/// </summary>
		public override DataTable GetSchema(string collectionName, string[] restrictionValues)
		{
			DbConnectionInternal inner = m_inner;
			return m_factory.GetMetaDataFactory(inner).GetSchema(this, inner, collectionName, restrictionValues);
		}

		#endregion

		#region Local failover

		protected internal virtual bool InTransaction()
		{
			return false;
		}

		protected virtual bool IsConnectionLostError(Exception e)
		{
			return false;
		}

		protected virtual void Reconnect()
		{
			Close();
			Open();
		}

		protected virtual void DoErrorEvent(Exception ex)
		{
		}

		/// <summary>
		/// The failover core behind LocalFailoverManager: a lost connection (with LocalFailover on)
		/// raises ConnectionLost, whose handler may change the retry mode; for any mode but Raise
		/// the connection is reopened. A transaction's work cannot be restored, so inside one the
		/// suggested mode is Raise unless forceReconnect. With LocalFailover on, errors that end
		/// in Raise go to the Error event.
		/// </summary>
		internal RetryMode OnConnectionLost(object sender, ConnectionLostCause cause, RetryMode mode, Exception exception, ref int retryCount, bool forceReconnect)
		{
			if (!m_localFailover)
				return RetryMode.Raise;
			if (!IsConnectionLostError(exception))
			{
				DoErrorEvent(exception);
				return RetryMode.Raise;
			}

			retryCount++;
			bool inTransaction = InTransaction();
			RetryMode retryMode = (inTransaction && !forceReconnect) ? RetryMode.Raise : mode;
			ConnectionLostEventHandler handler = ConnectionLost;
			if (handler != null)
			{
				ConnectionLostEventArgs e = new ConnectionLostEventArgs(sender, cause,
					inTransaction ? ConnectionLostContext.InTransaction : ConnectionLostContext.None, retryMode, retryCount);
				handler(this, e);
				retryMode = e.RetryMode;
			}

			if (retryMode != RetryMode.Raise)
			{
				try
				{
					Reconnect();
				}
				catch (Exception ex)
				{
					DoErrorEvent(ex);
					return RetryMode.Raise;
				}
				return retryMode;
			}
			DoErrorEvent(exception);
			return RetryMode.Raise;
		}

		#endregion
	}
}
