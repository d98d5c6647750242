using System;
using System.Data;
using System.Data.Common;
using System.ComponentModel;
using System.Threading;
using Devart.Common;
using Devart.Data;

namespace Devart.Data.PostgreSql
{
	/// <summary>
	/// Represents an open connection to a PostgreSQL database.
	/// </summary>
	[LocalizedDescription("PgSqlConnection_Description")]
	[ToolboxItem(true)]
	[DesignTimeVisible(true)]
	[System.Runtime.InteropServices.ComVisible(true)]
	public class PgSqlConnection : DbConnectionBase, IDbConnection, ICloneable
	{
		#region Fields

		private static readonly object EventInfoMessage = new Object();
		private static readonly object EventNotification = new Object();
		private static readonly object EventError = new Object();

		private PgSqlTransaction m_Transaction;
		private bool m_autocommit = true;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="PgSqlConnection"/> object.
		/// </summary>
		public PgSqlConnection()
			: base(PgSqlConnectionFactory.Instance)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PgSqlConnection"/> object.
		/// </summary>
		/// <param name="connectionString">A connection string that includes the source database name, user name and password.</param>
		public PgSqlConnection(string connectionString)
		:this()
		{
			ConnectionString = connectionString;
		}

		internal PgSqlConnection(PgSqlConnection connection)
			: base(connection)
		{
		}

		#endregion

		#region Methods

		internal PgSqlConnectionInternal GetInnerConnection()
		{
			lock (this)
			{
				PgSqlConnectionInternal conn = InnerConnection as PgSqlConnectionInternal;
				if (conn == null)
					throw new InvalidOperationException(ErrorMessages.GetString("ConnMustOpen"));
				return conn;
			}
		}

		/// <summary>
		/// Opens a database connection with the settings specified by the <see cref="PgSqlConnection.ConnectionString"/> property of the connection object.
		/// </summary>
		public override void Open()
		{
			if (State == ConnectionState.Open)
				return;

			try
			{
				base.Open();

				PgSqlConnectionInternal conn = GetInnerConnection();

				// Options are read only after base.Open has attached an inner connection;
				// GetInnerConnection throws InvalidOperationException when none is present.
				if (!conn.Options.HasPersistablePassword)
					conn.HidePassword();

				// Autocommit is applied on every open, because a newly opened or pooled server
				// connection does not carry the m_autocommit value from an earlier session.
				SetAutocommit();
			}
			catch (PgSqlException e)
			{
				// With local failover on, the error event is not raised here; the exception is
				// still rethrown to the caller either way.
				if (!LocalFailover)
					RaiseError(this, e.Error);
				throw;
			}
		}

		/// <summary>
		/// Close this connection and reset all resources associated with it.
		/// </summary>
		public static void ClearAllPools()
		{
			PgSqlConnectionFactory.Instance.ClearAllPools();
		}

		/// <summary>
		/// Close all connections in a specific <see cref="PgSqlConnection"/>'s connection pool and remove them from the pool.
		/// </summary>
		/// <param name="connection">Connection to be referenced to connection pool.</param>
		public static void ClearPool(PgSqlConnection connection)
		{
			PgSqlConnectionFactory.Instance.ClearPool(connection);
		}

		private void SetAutocommit()
		{
			PgSqlConnectionInternal conn = GetInnerConnection();

			try
			{
				// Versions are compared as normalized strings, so only "07.03" servers get the
				// server-side autocommit switch. This relies on every part being zero-padded to
				// equal width.
				if (conn.ServerVersionNormalized.StartsWith("07.03"))
					conn.AutoCommit = m_autocommit;
				else
				{ // Pgsql 7.2
					// Older servers have no autocommit switch, so it is emulated: turning
					// autocommit on commits any open transaction, and turning it off starts one
					// when none is open.
					if (m_autocommit)
					{
						if (m_Transaction != null)
							m_Transaction.Commit();
					}
					else // autocommit == false
					{
						if (m_Transaction == null)
							BeginTransaction();
					}// autocommit
				}
			}
			catch (Exception e)
			{
				// Any failure is passed to connection-loss handling before being rethrown. Because
				// the rethrow uses "throw e", the stack trace of the original exception is reset
				// to this method.
				GetInnerConnection().HandleConnectionLoss(e);
				throw e;
			}
		}

		/// <summary>
		/// Begins a database transaction.
		/// </summary>
		/// <returns>An object representing the new transaction.</returns>
		public new PgSqlTransaction BeginTransaction()
		{
			return BeginTransaction(IsolationLevel.Unspecified);
		}

		/// <summary>
		/// Begins a database transaction with the specified transaction isolation level.
		/// </summary>
		/// <param name="il">One of the transaction isolation levels.</param>
		/// <returns>An object representing the new transaction.</returns>
		public new PgSqlTransaction BeginTransaction(IsolationLevel il)
		{
			// The loop ends only when a transaction is returned or the failover handler answers
			// Raise; any other retry mode runs the begin again, possibly many times.
			using (LocalFailoverManager.StartUse(true))
				while (true)
					try
					{
						return (PgSqlTransaction)base.BeginTransaction(il);
					}
					catch (Exception e)
					{
						// Reexecute is the suggested default retry mode, since a failed begin has
						// no side effects to repeat.
						RetryMode retryMode = LocalFailoverManager.DoLocalFailoverEvent(this, ConnectionLostCause.StartTransaction, RetryMode.Reexecute, e);
						if (retryMode == RetryMode.Raise)
							throw;
					}
		}

		/// <summary>
		/// Commits the database transaction.
		/// </summary>
		public void Commit() 
		{
			Utils.CheckConnectionOpen(this);

			// Commit and Rollback send plain SQL over this connection and do not touch
			// m_Transaction themselves.
			using (LocalFailoverManager.StartUse())
			{
				PgSqlCommand cmd = new PgSqlCommand("COMMIT", this);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					PgSqlConnectionInternal conn = GetInnerConnection();
					PgSqlException pgSqlException = e as PgSqlException;

					// Connection loss is handled before the failover event, which is told Raise,
					// so a failed COMMIT is never retried and always reaches the caller.
					conn.HandleConnectionLoss(e);
					LocalFailoverManager.DoLocalFailoverEvent(this, ConnectionLostCause.Execute, RetryMode.Raise, e);
					// The error event fires only for server exceptions; other exception types are
					// rethrown without it.
					if (pgSqlException != null)
						RaiseError(this, pgSqlException.Error);

					throw;
				}
				finally
				{
					cmd.Dispose();
				}
			}
		}

		/// <summary>
		/// Rolls back a transaction from a pending state.
		/// </summary>
		public void Rollback() 
		{
			Utils.CheckConnectionOpen(this);

			using (LocalFailoverManager.StartUse())
			{
				PgSqlCommand cmd = new PgSqlCommand("ROLLBACK", this);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					PgSqlConnectionInternal conn = GetInnerConnection();
					PgSqlException pgSqlException = e as PgSqlException;

					// Same order as in Commit: connection-loss handling, then a failover event
					// that may not retry, then the error event, then rethrow.
					conn.HandleConnectionLoss(e);
					LocalFailoverManager.DoLocalFailoverEvent(this, ConnectionLostCause.Execute, RetryMode.Raise, e);
					if (pgSqlException != null)
						RaiseError(this, pgSqlException.Error);

					throw;
				}
				finally
				{
					cmd.Dispose();
				}
			}
		}

	#region IDbConnection Members

		/// <summary>
		/// Creates and returns a command object associated with the connection.
		/// </summary>
		/// <returns>A command object associated with the connection.</returns>
		IDbCommand IDbConnection.CreateCommand()
		{
			// The explicit interface member goes through CreateDbCommand, so commands made through
			// IDbConnection get the same option defaults as CreateCommand.
			return CreateDbCommand();
		}

	#endregion

		new public PgSqlCommand CreateCommand()
		{
			return (PgSqlCommand)this.CreateDbCommand();
		}

		protected override DbCommand CreateDbCommand()
		{
			// The base creates the command; connection-string options then set its
			// unprepared-execute flag and command timeout. Without options the command keeps its
			// own defaults.
			PgSqlCommand command = (PgSqlCommand)base.CreateDbCommand();
			PgSqlConnectionOptions csb = ConnectionOptions as PgSqlConnectionOptions;
			if (csb != null)
			{
				command.UnpreparedExecute = csb.UnpreparedExecute;
				command.CommandTimeout = csb.DefaultCommandTimeout;
			}
			return command;
		}

		/// <summary>
		/// Creates a new object that is a copy of the current connection.
		/// </summary>
		/// <returns>A new object that is a copy of the current instance.</returns>
		public object Clone()
		{
			// The clone is built from this connection through the base copy constructor; it gets a
			// fresh, closed state and the field defaults, with autocommit on and no transaction.
			return new PgSqlConnection(this);
		}

		/// <summary>
		/// Verifies if the connection to a server is still alive.
		/// </summary>
		/// <remarks>Only for PostgreSql 7.3 and above.</remarks>
		public bool Ping()
		{
			Utils.CheckConnectionOpen(this);

			PgSqlConnectionInternal conn = GetInnerConnection();

			// The null check can never fail, because GetInnerConnection throws rather than
			// returning null.
			return conn != null && conn.IsProtocolAlive();
		}

		private void SetConnectionOptions(string name, object value)
		{
			// The password is written back into the builder before the change, because
			// ConnectionString may not give it back and it would otherwise be lost when the string
			// is rebuilt.
			PgSqlConnectionStringBuilder helper = new PgSqlConnectionStringBuilder(ConnectionString);
			helper["Password"] = Password;
			helper[name] = value;
			ConnectionString = helper.ConnectionString;
		}

	#region non-public members

		protected override DbProviderFactory DbProviderFactory
		{
			get
			{
				return PgSqlProviderFactory.Instance;
			}
		}

		protected internal override bool InTransaction()
		{
			// A transaction counts as active only while m_Transaction is set; the Transaction
			// property keeps it up to date.
			return m_Transaction != null;
		}

		protected override bool IsConnectionLostError(Exception e)
		{
			PgSqlException pgSqlException = e as PgSqlException;
			if (pgSqlException != null) {
				// Only server exceptions that the converter reports as connection failures count
				// as connection loss; every other exception type gives false.
				return PgSqlConverter.IsConnectionFailure(pgSqlException);
			}
			return false;
		}

		#endregion

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets a username to use when establishing a connection.
		/// </summary>
		[DefaultValue("")]
		[Category("Security")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnection_User")]
		public string UserId
		{
			// Each settings property reads from the parsed options, and falls back to a default
			// when no options of this provider are present.
			get { return (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).UserId : ""; }
			set
			{
				if (UserId != value)
				{
					// Credential and host changes close the connection first, so a later Open uses
					// the new string instead of reusing the old session.
					Close();
					SetConnectionOptions("User Id", value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the password to use when establishing a connection.
		/// </summary>
		[DefaultValue("")]
		[Category("Security")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[PasswordPropertyText(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnection_Password")]
		public string Password
		{
			get { return (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).Password : ""; }
			set
			{
				if (Password != value)
				{
					Close();
					SetConnectionOptions("Password", value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the name of the computer running the server.
		/// </summary>
		[DefaultValue("")]
		[Category("Source")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnectionString_Host")]
		public string Host
		{
			get { return (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).Host : ""; }
			set
			{
				if (Host != value)
				{
					Close();
					SetConnectionOptions("Host", value);
				}
			}
		}


		/// <summary>
		/// Gets the name of the computer running the server.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnection_DataSource")]
		public override string DataSource
		{
			get { return Host; }
		}

		/// <summary>
		/// Gets or sets the name of the current database on the server or the name of the database to be used after a connection is opened.
		/// </summary>
		[DefaultValue("")]
		[Category("Source")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[MergableProperty(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnectionString_Database")]
		[Browsable(true)]
		public string Database
		{
			get { return DatabaseInternal; }
			set { DatabaseInternal = value; }
		}

		/// <summary>
		/// Gets or sets the name of the current database on the server or the name of the database to be used after a connection is opened.
		/// </summary>
		protected override string DatabaseInternal
		{
			get
			{
				// While open, the database name comes from the live connection; otherwise it comes
				// from the connection string.
				return (InnerConnection is PgSqlConnectionInternal) ? ((PgSqlConnectionInternal)InnerConnection).DataSource : //Database	
						 (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).Database : "";
			}
			set
			{
				if (Database != value)
				{
					// An open connection is closed, reconfigured and opened again, so
					// ChangeDatabase leaves the connection in the state it had before the change.
					if (State == ConnectionState.Open)
					{
						this.Close();
						SetConnectionOptions("Database", value);
						this.Open();
						return;
					}

					SetConnectionOptions("Database", value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the current schema in the current database on the server.
		/// </summary>
		[DefaultValue("")]
		[Category("Source")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[MergableProperty(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnectionString_InitialSchema")]
		[Browsable(true)]
		public string Schema
		{
			get
			{
				// While the connection is not closed and not in design mode, the schema is asked
				// of the server each time, which costs a round trip per read.
				if (!DesignMode && State != ConnectionState.Closed)
				{
					using (PgSqlCommand cmd = new PgSqlCommand("select current_schema()", this))
						return Convert.ToString(cmd.ExecuteScalar());
				}
				return (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).Schema : "";

			}
			set
			{
				if (Schema != value)
				{
					if (!DesignMode && State != ConnectionState.Closed)
					{
						// The new value is sent as the search_path setting for the whole session
						// (is_local false), so it lasts past the current transaction. A null value
						// is sent as DBNull.
						using (PgSqlCommand cmd = new PgSqlCommand("select pg_catalog.set_config('search_path', :search_path, false)", this))
						{
							DbParameter searchPath = cmd.CreateParameter();
							searchPath.ParameterName = "search_path";
							searchPath.DbType = DbType.String;
							searchPath.Value = (object)value ?? DBNull.Value;
							cmd.Parameters.Add(searchPath);
							cmd.ExecuteNonQuery();
						}
						return;
					}

					// A closed connection keeps the schema in the connection string, where it
					// applies to the next Open.
					Close();
					SetConnectionOptions("Initial Schema", value);
				}
			}
		}

		/// <summary>
		/// Specifies the TCP/IP port number on which PostgreSQL is listening for connections.
		/// </summary>
		[DefaultValue(5432)]
		[Category("Source")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnectionString_Port")]
		public int Port
		{
			get { return (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).Port : 5432; }
			set
			{
				if (Port != value)
				{
					Close();
					// The default port 5432 is removed from the string instead of written into it;
					// the getter then falls back to 5432.
					if (value == 5432)
					{
						PgSqlConnectionStringBuilder helper = new PgSqlConnectionStringBuilder(ConnectionString);
						helper["Password"] = Password;
						helper.Remove("Port");
						ConnectionString = helper.ConnectionString;
					}
					else
						SetConnectionOptions("Port", value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the time to wait while trying to establish a connection before terminating the attempt and generating an error.
		/// </summary>
		/// <value>The time (in seconds) to wait for a connection to open. The default value is 15 seconds.</value>
		/// <seealso cref="PgSqlCommand.CommandTimeout"/>
		/// <seealso cref="m:Devart.Data.PostgreSql.PgSqlConnectionStringBuilder"/>
		[DefaultValue(15)]
		[Category("Initialization")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnection_ConnectionTimeout")]
		public new int ConnectionTimeout
		{
			get
			{
				return base.ConnectionTimeout;
			}
			set
			{
				// This setter does not close the connection, unlike most other settings, so an
				// open session keeps running while the string changes.
				if (ConnectionTimeout != value)
				{
					SetConnectionOptions("Connection Timeout", value);
				}
			}
		}

		/// <summary>
		/// Gets the server version.
		/// </summary>
		[Browsable(true)]
		[Category("Source")]
		[LocalizedDescription("DbConnectionString_ServerVersion")]
		public new string ServerVersion
		{
			get { return base.ServerVersion; }
		}

		/// <summary>
		/// Gets a time to wait while trying to establish a connection before terminating the attempt and generating an error.
		/// </summary>
		protected override int ConnectionTimeoutInternal
		{
			get { return (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).ConnectionTimeout : 15; }
		}

		/// <summary>
		/// Gets a value indicating whether to perform autocommit.
		/// </summary>
		/// <value><c>True</c> if need to do autocommit; otherwise, <c>false</c>.</value>
		/// <remarks>
		/// Autocommit is PostgreSQL 7.2 feature that makes CLI implementation use own inner transactions. It does'nt needed for 7.3. 
		/// ADO.NET don't use autocommit, it use implicit transactions instead.
		/// </remarks>
		[DefaultValue(true)]
		[Browsable(false)]
		[LocalizedDescription("DbConnectionString_AutoCommit")]
		[Obsolete("Only for PostgreSQL 7.3", false)]
		public bool AutoCommit
		{
			get { return InternalAutoCommit; }
			set { InternalAutoCommit = value; }
		}

		internal bool InternalAutoCommit
		{
			get { return m_autocommit; }
			set
			{
				if (m_autocommit != value)
				{
					m_autocommit = value;
					// On an open connection the change is applied at once; on a closed one it
					// waits for the next Open.
					if (State == ConnectionState.Open)
					{
						SetAutocommit();
					}
				}//if
			}//set
		}

		/// <summary>
		/// Specifies whether to use Unicode or not.
		/// </summary>
		/// <value><c>True</c> if used; <c>False</c> if not.</value>
		/// <remarks>
		/// The Unicode property overrides the setting specified in the CharSet property.
		/// </remarks>
		[DefaultValue(false)]
		[Category("Initialization")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[LocalizedDescription("DbConnectionString_Unicode")]
		public bool Unicode
		{
			get
			{
				if (InnerConnection is PgSqlConnectionInternal)
				{
					// While connected, Unicode is true only when the negotiated client encoding is
					// UTF8, whatever the connection string said.
					if (((PgSqlConnectionInternal)InnerConnection).ClientEncodingName.ToUpper() == "UTF8")
						return true;
					return false;
				}
				return (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).Unicode : false;
			}
			set
			{
				if (Unicode != value)
				{
					Close();
					SetConnectionOptions("Unicode", value);
				}
			}
		}

		/// <summary>
		/// Specifies character set encoding.
		/// </summary>
		/// <value>Character set encoding to use.</value>
		/// <remarks>
		/// By default, there's no characters conversion performed. In that case server interprets characters sent by client 
		/// according to the server's character set and returns characters to client also in the server's character set.
		/// Server's character set encoding is generally represents as locale (e.g. LATIN1, USA, RUS, etc.).
		/// But PostgreSQL driver uses ODBC-like character set encoding names. For that purpose a server automatically
		/// converts locale to ODBC-like character set encoding that client usually understands. 
		/// If the character set encoding doesn't match to locale, character conversion may be performed to convert
		/// characters from one character set encoding to another.
		/// List of current ODBC-like character set encoding names is available in the documentation. 
		/// The supported conversions are dependent on server version and configuration.
		/// The Unicode character set encoding (named 'UTF8' in PostgreSQL) is used to tell the server that client will receive characters in the UTF-8 character set encoding,
		/// and the server will convert the characters automatically from any other supported character set encoding to the UTF-8.
		/// It's recommended to set this property to Unicode character set encoding to work with Unicode sequences.
		/// </remarks>
		[DefaultValue("")]
		[Category("Initialization")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[MergableProperty(false)]
		[LocalizedDescription("DbConnectionString_CharSet")]
		public string Charset
		{
			get
			{
				return (InnerConnection is PgSqlConnectionInternal) ? ((PgSqlConnectionInternal)InnerConnection).ClientEncodingName :
							(ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).CharacterSet : "";
			}
			set
			{
				if (Charset != value)
				{
					Close();
					SetConnectionOptions("Character Set", value);
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the PostgreSql protocol version used for the current connection.
		/// </summary>
		/// <value>One of the <c>ProtocolVersion</c> values.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ProtocolVersion ProtocolVersion
		{
			get
			{
				return (InnerConnection is PgSqlConnectionInternal) ? ((PgSqlConnectionInternal)InnerConnection).NegotiatedVersion :
				  (ConnectionOptions is PgSqlConnectionOptions) ? ((PgSqlConnectionOptions)ConnectionOptions).Protocol : ProtocolVersion.Undefined;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the connection does not use protocol version 3.0.
		/// </summary>
		internal bool ForceProtocol20
		{
			// Any protocol value without the Ver30 flag is treated as the 2.0 protocol.
			get { return (ProtocolVersion & ProtocolVersion.Ver30) == 0; }
		}

		/// <summary>
		/// Gets or sets the string used to open a database.
		/// </summary>
		[DefaultValue("")]
		[Category("Data")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[LocalizedDescription("DbConnectionString_ConnectionString")]
		public override string ConnectionString
		{
			get { return base.ConnectionString; }
			set { base.ConnectionString = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating the current state of the connection object.
		/// </summary>
		/// <value>One of the <c>ConnectionState</c>values.</value>
		[DefaultValue(ConnectionState.Closed)]
		[Category("Initialization")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[LocalizedDescription("DbConnection_State")]
		[Browsable(true)]
		public new ConnectionState State
		{
			get { return base.State; }
			set { base.ConnectionStateInternal = value; }
		}

		#endregion

		#region Events

		internal void RaiseNotification(int source, string message, string detailMessage)
		{
			// Handlers are kept in the component's Events list under static keys, so a connection
			// with no subscribers holds no delegate fields.
			PgSqlNotificationEventHandler eventHandler = (PgSqlNotificationEventHandler)Events[EventNotification];
			if (eventHandler != null)
				eventHandler(this, new PgSqlNotificationEventArgs(source, message, detailMessage));
		}

		internal void RaiseInfoMessage(PgSqlErrorCollection errors)
		{
			PgSqlInfoMessageEventHandler eventHandler = (PgSqlInfoMessageEventHandler)Events[EventInfoMessage];
			if (eventHandler != null)
				eventHandler(this, new PgSqlInfoMessageEventArgs(errors));
		}

		internal void RaiseError(object sender, PgSqlError error)
		{
			PgSqlErrorEventHandler eventHandler = (PgSqlErrorEventHandler)Events[EventError];
			// The sender is passed in by the caller instead of always being this connection.
			if (eventHandler != null)
				eventHandler(sender, new PgSqlErrorEventArgs(error));
		}

		/// <summary>
		/// Occurs after a database server sends a message to client.
		/// </summary>
		[LocalizedDescription("PgSqlConnection_InfoMessage")]
		public event PgSqlInfoMessageEventHandler InfoMessage
		{
			add { Events.AddHandler(EventInfoMessage, value); }
			remove { Events.RemoveHandler(EventInfoMessage, value); }
		}

		/// <summary>
		/// Occurs when PostgreSQL returns a NOTICE_RESPONSE.
		/// </summary>
		[LocalizedDescription("PgSqlConnection_Notification")]
		public event PgSqlNotificationEventHandler Notification
		{
			add { Events.AddHandler(EventNotification, value); }
			remove { Events.RemoveHandler(EventNotification, value); }
		}

		/// <summary>
		/// Occurs after a PostgreSql server cannot complete an operation.
		/// </summary>
		[LocalizedDescription("PgSqlConnection_Error")]
		public event PgSqlErrorEventHandler Error
		{
			add { Events.AddHandler(EventError, value); }
			remove { Events.RemoveHandler(EventError, value); }
		}

		#endregion

		#region abstract DbConnectionBase members

		/// <summary>
		/// Changes the current database for the connection by disconnecting the current connection to the current database.
		/// </summary>
		/// <param name="databaseName">The name of the new database.</param>
		public override void ChangeDatabase(string databaseName)
		{
			Database = databaseName;
		}

		/// <summary>
		/// Restore connection if it is closed because of connection loss.
		/// </summary>
		protected override void Reconnect()
		{
			if (InnerConnection is PgSqlConnectionInternal)
				((PgSqlConnectionInternal)InnerConnection).MarkAsBroken();
			Close();
			Open();
		}

		/// <summary>
		/// Throws event specific to the provider.
		/// </summary>
		/// <param name="ex">Server exception.</param>
		protected override void DoErrorEvent(Exception ex)
		{
			PgSqlException pgSqlException = ex as PgSqlException;
			if (pgSqlException != null)
				RaiseError(this, pgSqlException.Error);
		}

		/// <summary>
		/// Whether to perform local failover operations on connection loss.
		/// </summary>
		[Category("Initialization")]
		[RefreshProperties(RefreshProperties.Repaint)]
		[LocalizedDescription("PgSqlConnection_LocalFailover")]
		[DefaultValue(false)]
		public new bool LocalFailover
		{
			get { return base.LocalFailover; }
			set { base.LocalFailover = value; }
		}

		/// <summary>
		/// Occurs when the connection to the server is lost.
		/// </summary>
		[LocalizedDescription("PgSqlConnection_ConnectionLost")]
		new public event ConnectionLostEventHandler ConnectionLost
		{
			add { base.ConnectionLost += value; }
			remove { base.ConnectionLost -= value; }
		}

		#endregion

		#region Hide base class properties

		internal PgSqlTransaction Transaction
		{
			get { return m_Transaction; }
			set { m_Transaction = value; }
		}

		/// <summary>
		/// Not used.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		new public object Owner
		{
			get { return base.Owner; }
			set { base.Owner = value; }
		}

		/// <summary>
		/// Not used.
		/// </summary>
		[Browsable(false)]
		[DefaultValue("")]
		new public string Name
		{
			get { return base.Name; }
			set { base.Name = value; }
		}

		#endregion
	}
}
