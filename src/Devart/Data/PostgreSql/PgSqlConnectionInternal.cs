/*
 * Holds one physical PostgreSQL session and the steps that set it up, query it and end it. Open
 * connects through a V3 or V2 protocol handler chosen from the options. It then reads the server
 * version, which later steps test, and runs further setup queries before the shared base Open and
 * the search path. Every setup or transaction statement is wrapped in a ResultSet and run through
 * ExecuteInternal. Distributed transactions share preparedTransactionId and transactionCompleted
 * across BeginTransaction, PrepareCommit, Commit, Rollback and Deactivate. When an owning
 * connection exists, failures there are reported to its LocalFailoverManager before being
 * rethrown.
 */
#pragma warning disable 1591

using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Transactions;

namespace Devart.Data.PostgreSql
{
    sealed partial class PgSqlConnectionInternal : global::Devart.Common.DbConnectionInternal
    {
        public PgSqlConnectionInternal(PgSqlConnectionOptions connectionOptions)
            : base()
        {
            options = connectionOptions;
        }

        /// <summary>
        /// Errors from TerminateProtocol are swallowed so that the finally block still closes the
        /// session stream; that close runs whether or not disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                try
                {
                    if (disposing)
                    {
                        this.TerminateProtocol();
                    }
                }
                catch
                {
                }
            }
            finally
            {
                if (this.Session != null)
                {
                    this.Session.Close();
                }
            }
        }

        /// <summary>
        /// Bit 2 of the Protocol option picks the handler. An option value of 3 gives (2 &amp; 3) =
        /// 2, which selects ProtocolV3Handler, while 1 gives 0 and selects PgSqlProtocolV2. The
        /// protocol field is assigned before Connect, so it stays set even when Connect throws.
        /// </summary>
        public void ConnectProtocol()
        {
            this.Options.UsersConnectionString(true);
            try
            {
                if ((2 & (int)this.Options.Protocol) != 0)
                {
                    protocol = new ProtocolV3Handler(this);
                }
                else
                {
                    protocol = new PgSqlProtocolV2(this);
                }
                protocol.Connect(this.Options.Host, this.Options.Port, this.Options.ConnectionTimeout, this.Options.Database, this.Options.UserId, this.Options.Password);
            }
            catch (global::System.Exception exception)
            {
                // The exact type test leaves subclasses of SocketException as they are. A plain
                // SocketException becomes a PgSqlException with SQLSTATE 08006, connection
                // failure, keeping the original message, help link, stack trace text and source.
                if (exception.GetType() == typeof(global::System.Net.Sockets.SocketException))
                {
                    exception = new PgSqlException(Severity.Error, @"08006", exception.Message, @"CONNECTION FAILURE", exception.HelpLink, 0, exception.StackTrace, exception.Source, 0, null);
                }

                throw exception;
            }
        }

        /// <summary>
        /// Does nothing when the session is missing or already closed; a failed Disconnect is
        /// wrapped in a PgSqlException with the original as inner exception.
        /// </summary>
        internal void TerminateProtocol()
        {
            if (!this.IsClosed)
            {
                try
                {
                    this.Protocol.Disconnect();
                }
                catch (global::System.Exception exception)
                {
                    throw new PgSqlException(@"Terminate Connection error.", exception);
                }
            }
        }

        /// <summary>
        /// A missing protocol returns false without marking anything; an existing one whose
        /// ProcessUntil(false) returns false marks this connection broken first.
        /// </summary>
        public bool IsProtocolAlive()
        {
            if (this.Protocol != null)
            {
                if (this.Protocol.ProcessUntil(false))
                {
                    return true;
                }

                this.MarkAsBroken();

                return false;
            }

            return false;
        }

        /// <summary>
        /// True means only that the cancel request was sent without an exception, not that the
        /// server answered it.
        /// </summary>
        public bool TryPing()
        {
            bool result = true;
            try
            {
                this.Protocol.SendCancelRequest();
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Reads the first column of the first row of SELECT version(); an empty result is reported
        /// as connection failure 08006. ServerVersionNormalized is derived from this string, so
        /// this must run before anything that compares versions.
        /// </summary>
        private void LoadServerVersion()
        {
            using (ResultSet resultSet = new ResultSet(this.Protocol, @"SELECT version()", true, true))
            {
                PgSqlDataReader reader = new PgSqlDataReader(this, resultSet);
                reader.FetchInitialRows();
                if (!reader.Read())
                {
                    throw new PgSqlException(Severity.Error, global::Devart.Common.ErrorMessages.GetString(@"08006"), global::Devart.Common.ErrorMessages.GetString(@"CONNECTION FAILURE"), null, null, 0, null, null, 0, @"Connect");
                }

                serverVersion = reader.GetString(0);
            }
        }

        /// <summary>
        /// The value counts as on after trimming and lower-casing, so " ON " gives true. Any
        /// failure, including an empty result, sets false instead of failing Open.
        /// </summary>
        private void LoadIntegerDatetimes()
        {
            try
            {
                using (ResultSet resultSet = new ResultSet(this.Protocol, @"show integer_datetimes", true, true))
                {
                    PgSqlDataReader reader = new PgSqlDataReader(this, resultSet);
                    reader.FetchInitialRows();
                    if (!reader.Read())
                    {
                        throw new PgSqlException(Severity.Error, global::Devart.Common.ErrorMessages.GetString(@"08006"), global::Devart.Common.ErrorMessages.GetString(@"CONNECTION FAILURE"), null, null, 0, null, null, 0, @"Connect");
                    }
                    integerDatetimes = reader.GetString(0).Trim().ToLower() == "on";
                }
            }
            catch (global::System.Exception)
            {
                integerDatetimes = false;
            }
        }

        /// <summary>
        /// A LIKE pattern without wildcards matches only the exact name geometry. When no such type
        /// exists or the query fails the value is -1; otherwise it is the first row's OID.
        /// </summary>
        private void LoadGeometryOid()
        {
            try
            {
                using (ResultSet resultSet = new ResultSet(this.Protocol, @"SELECT oid FROM pg_type WHERE typname like 'geometry'", true, true))
                {
                    PgSqlDataReader reader = new PgSqlDataReader(this, resultSet);
                    reader.FetchInitialRows();
                    if (!reader.Read())
                    {
                        geometryOid = -1;
                    }
                    else
                    {
                        geometryOid = reader.GetInt32(0);
                    }
                }
            }
            catch (global::System.Exception)
            {
                geometryOid = -1;
            }
        }

        /// <summary>
        /// An empty Schema sends nothing. Open calls this on every open, also when an already
        /// connected session is reused, so the path is applied each time.
        /// </summary>
        public void SetSearchPath()
        {
            if (this.Options.Schema != string.Empty)
            {
                using (ResultSet resultSet = new ResultSet(this.Protocol, @"SET search_path TO " + this.Options.Schema + @";", true, true))
                {
                    this.ExecuteInternal(resultSet);
                }
            }
        }

        private void ExecuteInternal(ResultSet resultSet)
        {
            this.ExecuteInternal(resultSet, true);
        }

        /// <summary>
        /// Any exception from Execute reaches the caller unchanged, whichever handleFailover value
        /// is passed.
        /// </summary>
        private void ExecuteInternal(ResultSet resultSet, bool handleFailover)
        {
            try
            {
                resultSet.Execute();
            }
            catch (global::System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends one batch, for example SET datestyle=ISO ; SET client_encoding='UTF8', and sets
        /// the session's Encoding only after it succeeds, so a failed batch leaves the previous
        /// encoding in place. Without Unicode and with an empty CharacterSet only the datestyle is
        /// sent and Encoding.Default is used.
        /// </summary>
        internal void ConfigureEncoding()
        {
            PgSqlStream session = this.Session;
            string commandText = @"SET datestyle=ISO";
            string encodingCommand = null;
            System.Text.Encoding encoding;
            if (this.Options.Unicode)
            {
                // String comparison of the normalized version: 08.00 sorts before 08.01 and gets
                // the older name UNICODE, while 08.01 or 09.02 gets UTF8.
                if (this.ServerVersionNormalized.CompareTo(@"08.01") >= 0)
                {
                    encodingCommand = @"SET client_encoding='UTF8'";
                }
                else
                {
                    encodingCommand = @"SET client_encoding='UNICODE'";
                }

                encoding = System.Text.Encoding.UTF8;
            }
            else
            {
                if (this.Options.CharacterSet != string.Empty)
                {
                    // Single quotes are doubled so the name stays one SQL literal: x'y becomes
                    // 'x''y'. Only UTF8 or UNICODE, in any letter case, maps to .NET UTF-8; every
                    // other name uses Encoding.Default.
                    encodingCommand = string.Format(@"SET client_encoding='{0}'", this.Options.CharacterSet.Replace("'", "''"));
                    if (this.Options.CharacterSet.ToUpper() == @"UTF8" || this.Options.CharacterSet.ToUpper() == @"UNICODE")
                    {
                        encoding = System.Text.Encoding.UTF8;
                    }
                    else
                    {
                        encoding = System.Text.Encoding.Default;
                    }
                }
                else
                {
                    encoding = System.Text.Encoding.Default;
                }
            }

            if (encodingCommand != null)
            {
                commandText += @" ; " + encodingCommand;
            }

            using (ResultSet resultSet = new ResultSet(this.Protocol, commandText, true, true))
            {
                this.ExecuteInternal(resultSet);
            }

            session.Encoding = encoding;
        }

        internal int CallFunction(int functionId, byte[][] arguments, int[] argumentOffsets, int[] argumentLengths, byte[] result, int resultOffset)
        {
            return this.Protocol.CallFunction(functionId, arguments, argumentOffsets, argumentLengths, result, resultOffset);
        }

        /// <summary>
        /// values[0] is the function id and each later element is one Int32 argument, so at least
        /// one element is needed. Arguments go out big-endian: on a little-endian host 1 becomes
        /// the bytes 00 00 00 01. The four result bytes are swapped back the same way, and the
        /// count that CallFunction returns is not checked.
        /// </summary>
        internal int CallFunctionInt32(params int[] values)
        {
            byte[][] arguments = new byte[values.Length - 1][];
            int index;
            for (index = 1; index < values.Length; index++)
            {
                arguments[index - 1] = System.BitConverter.GetBytes(System.Net.IPAddress.NetworkToHostOrder(values[index]));
            }

            byte[] result = new byte[4];
            this.CallFunction(values[0], arguments, null, null, result, 0);
            return System.Net.IPAddress.HostToNetworkOrder(System.BitConverter.ToInt32(result, 0));
        }

        private LargeObjectManager largeObjectManager;

        /// <summary>
        /// Built on first use (its constructor looks up the function OIDs, so the connection must
        /// be idle) and then kept for the life of this connection.
        /// </summary>
        internal LargeObjectManager GetLargeObjectManager()
        {
            if (this.largeObjectManager == null)
            {
                this.largeObjectManager = new LargeObjectManager(this);
            }

            return this.largeObjectManager;
        }

        private void CreateTypeCache()
        {
            typeCache = new PgSqlTypeInfoCache(this);
        }

        /// <summary>
        /// The autoCommit field changes only after the SET statement succeeds, so a failure leaves
        /// the cached value matching the server.
        /// </summary>
        private void SetAutoCommit(bool value)
        {
            string commandText;
            if (value)
            {
                commandText = @"SET autocommit=true";
            }
            else
            {
                commandText = @"SET autocommit=false";
            }

            using (ResultSet resultSet = new ResultSet(this.Protocol, commandText, true, true))
            {
                this.ExecuteInternal(resultSet);
            }

            autoCommit = value;
        }

        /// <summary>
        /// Asks the server to cancel whatever the session is running; before a protocol exists it
        /// does nothing.
        /// </summary>
        public void Synchronize()
        {
            if (this.Protocol == null)
            {
                return;
            }

            this.Protocol.SendCancelRequest();
        }

        private PgSqlConnection GetOwnerConnection()
        {
            return this.GetOwnerConnection(true);
        }

        /// <summary>
        /// Throws only when throwIfMissing is set and there is neither an owner nor a transaction;
        /// with a transaction but no owner it returns null.
        /// </summary>
        private PgSqlConnection GetOwnerConnection(bool throwIfMissing)
        {
            PgSqlConnection connection = (PgSqlConnection)Owner;
            if (connection == null && Transaction == null)
            {
                if (throwIfMissing)
                {
                    throw new System.InvalidOperationException(global::Devart.Common.ErrorMessages.GetString(@"InternalConnectionWithoutProxy"));
                }
            }

            return connection;
        }

        protected override bool ShouldEnlist
        {
            get
            {
                return this.Options.Enlist;
            }
        }

        /// <summary>
        /// Setup runs only when no live session exists: ConnectProtocol comes first, then the
        /// version, which the 07.03 check and ConfigureEncoding's 08.01 check read. A reused open
        /// session skips straight to base.Open and SetSearchPath.
        /// </summary>
        protected override void Open()
        {
            if (this.IsClosed)
            {
                ConnectProtocol();
                LoadServerVersion();
                // integer_datetimes is not queried over protocol 2.0, so IntegerDatetimes keeps
                // whatever value the field already had.
                if (this.NegotiatedVersion != ProtocolVersion.Ver20)
                {
                    LoadIntegerDatetimes();
                }
                // SET autocommit is sent only to 07.03 servers (later ones lack it), and it needs an owning
                // connection, otherwise GetOwnerConnection throws.
                if (this.ServerVersionNormalized.StartsWith(@"07.03"))
                {
                    this.SetAutoCommit(this.GetOwnerConnection().InternalAutoCommit);
                }
                ConfigureEncoding();
                LoadGeometryOid();
            }

            base.Open();
            SetSearchPath();
            Options.UsersConnectionString(true);
        }

        /// <summary>
        /// Needs an owning connection: without one, and without a transaction, GetOwnerConnection
        /// throws before any transaction object is made.
        /// </summary>
        public override System.Data.Common.DbTransaction BeginTransaction(System.Data.IsolationLevel isolationLevel)
        {
            return new PgSqlTransaction(GetOwnerConnection(), isolationLevel);
        }

        /// <summary>
        /// Rolls back an enlisted transaction that was never completed before the base deactivation
        /// runs; errors are ignored so deactivation always goes on.
        /// </summary>
        protected override void Deactivate()
        {
            if (Transaction != null && !transactionCompleted)
            {
                try
                {
                    using (ResultSet resultSet = new ResultSet(this.Protocol, @"ROLLBACK", true, true))
                    {
                        this.ExecuteInternal(resultSet);
                    }
                }
                catch
                {
                }
            }

            base.Deactivate();
        }

        protected override void ClearPending()
        {
        }

        protected override void SetOwnerState(object state)
        {
        }

        /// <summary>
        /// Messages are dropped when no owning connection is attached; ReportNotice below follows
        /// the same rule.
        /// </summary>
        public void ReportErrors(PgSqlErrorCollection errors)
        {
            PgSqlConnection connection = (PgSqlConnection)Owner;
            if (connection != null)
            {
                connection.RaiseInfoMessage(errors);
            }
        }

        public void ReportNotice(int processId, string condition, string additional)
        {
            PgSqlConnection connection = (PgSqlConnection)Owner;
            if (connection != null)
            {
                connection.RaiseNotification(processId, condition, additional);
            }
        }

        /// <summary>
        /// Only a PgSqlException that PgSqlConverter classifies as connection failure counts. The
        /// connection is then marked broken and closed, and true tells the caller the loss was
        /// handled.
        /// </summary>
        internal bool HandleConnectionLoss(System.Exception exception)
        {
            PgSqlException pgSqlException = exception as PgSqlException;
            if (pgSqlException != null && PgSqlConverter.IsConnectionFailure(pgSqlException))
            {
                this.MarkAsBroken();
                this.Close();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Setting the TransactionScopeLocal option turns local transaction support off.
        /// </summary>
        public override bool SupportsLocalTransaction
        {
            get
            {
                return !this.Options.TransactionScopeLocal;
            }
        }

        /// <summary>
        /// Maps the System.Transactions level to its SQL name. Unspecified adds no SET, and a level
        /// with no case here, such as Snapshot or Chaos, throws ArgumentException before BEGIN is
        /// sent. Both state fields are reset at the end, so a new transaction starts unprepared and
        /// not completed.
        /// </summary>
        public override void BeginTransaction(Guid transactionId, System.Transactions.IsolationLevel isolationLevel)
        {
            string levelName = @"";
            if (isolationLevel != System.Transactions.IsolationLevel.Unspecified)
            {
                switch (isolationLevel)
                {
                    case System.Transactions.IsolationLevel.ReadCommitted:
                        {
                            levelName = @"READ COMMITTED";
                            break;
                        }
                    case System.Transactions.IsolationLevel.Serializable:
                        {
                            levelName = @"SERIALIZABLE";
                            break;
                        }
                    case System.Transactions.IsolationLevel.RepeatableRead:
                        {
                            levelName = @"REPEATABLE READ";
                            break;
                        }
                    case System.Transactions.IsolationLevel.ReadUncommitted:
                        {
                            levelName = @"READ UNCOMMITTED";
                            break;
                        }
                    default:
                        {
                            throw new global::System.ArgumentException(string.Format(CultureInfo.CurrentCulture, @"Transaction isolation level {0} not supported.", isolationLevel.ToString()));
                        }
                }
            }

            using (ResultSet beginResultSet = new ResultSet(this.Protocol, @"BEGIN", true, true))
            {
                this.ExecuteInternal(beginResultSet);
            }

            // Sent inside the block: SET TRANSACTION before BEGIN would only warn (25P01) and be lost.
            if (levelName.Length > 0)
            {
                using (ResultSet levelResultSet = new ResultSet(this.Protocol, @"SET TRANSACTION ISOLATION LEVEL " + levelName, true, true))
                {
                    this.ExecuteInternal(levelResultSet);
                }
            }

            preparedTransactionId = System.Guid.Empty;
            transactionCompleted = false;
        }

        /// <summary>
        /// Uses a fresh GUID in its default hyphenated text as the global identifier in PREPARE
        /// TRANSACTION. Commit and Rollback later finish it with COMMIT PREPARED or ROLLBACK
        /// PREPARED and the same id. With an owner, the statement runs inside the failover
        /// manager's StartUse scope, and a failure raises its failover event before rethrowing.
        /// </summary>
        public override void PrepareCommit()
        {
            preparedTransactionId = System.Guid.NewGuid();
            global::Devart.Common.DbConnectionBase owner = (global::Devart.Common.DbConnectionBase)Owner;
            if (owner == null)
            {
                using (ResultSet resultSet = new ResultSet(this.Protocol, string.Format(CultureInfo.CurrentCulture, @"PREPARE TRANSACTION '{0}'", preparedTransactionId), true, true))
                {
                    this.ExecuteInternal(resultSet, false);
                }

                return;
            }

            using (owner.LocalFailoverManager.StartUse())
            {
                try
                {
                    using (ResultSet resultSet = new ResultSet(this.Protocol, string.Format(CultureInfo.CurrentCulture, @"PREPARE TRANSACTION '{0}'", preparedTransactionId), true, true))
                    {
                        this.ExecuteInternal(resultSet);
                    }
                }
                catch (global::System.Exception exception)
                {
                    owner.LocalFailoverManager.DoLocalFailoverEvent(owner, global::Devart.Common.ConnectionLostCause.Execute, global::Devart.Common.RetryMode.Raise, exception);
                    throw;
                }
            }
        }

        /// <summary>
        /// Without an owner nothing is closed. With an enlisted transaction the close is deferred:
        /// the owner gets the Deferred placeholder and the session stays open so the transaction
        /// can still commit or roll back.
        /// </summary>
        public override void Close()
        {
            global::Devart.Common.DbConnectionBase owner = (global::Devart.Common.DbConnectionBase)Owner;
            if (owner == null)
            {
                return;
            }

            if (Transaction != null)
            {
                ConnectionIsClosedAndDeffered = true;
                owner.SetInnerConnection(global::Devart.Common.DbConnectionClosed.Deferred, true);
                global::Devart.Common.Utils.SetWeakTarget(ref weakTarget, null);
                return;
            }

            PgSqlConnection connection = ((PgSqlConnection)owner);
            // A pooled connection with an open local transaction is rolled back on Close, as an
            // unpooled one is.
            // Through the transaction object, so that it ends with its session and a reopened
            // connection starts without it.
            // A broken session sends nothing: its transaction died with the backend, and the
            // transaction object stays for the failover check and for its owner's Dispose.
            if (connection.Transaction != null && Pool != null && CanBePooled)
            {
                connection.Transaction.Rollback();
            }
            else if (connection.Transaction != null && CanBePooled)
            {
                connection.Transaction.Dispose();
            }

            base.Close();
        }

        /// <summary>
        /// After a prepare, COMMIT PREPARED runs first and then a plain COMMIT.
        /// transactionCompleted is set only when both succeed, so after a failure Deactivate still
        /// sends ROLLBACK.
        /// </summary>
        public override void Commit()
        {
            global::Devart.Common.DbConnectionBase owner = (global::Devart.Common.DbConnectionBase)Owner;
            if (owner == null)
            {
                if (preparedTransactionId != System.Guid.Empty)
                {
                    using (ResultSet preparedResultSet = new ResultSet(this.Protocol, string.Format(CultureInfo.CurrentCulture, @"COMMIT PREPARED '{0}'", preparedTransactionId), true, true))
                    {
                        this.ExecuteInternal(preparedResultSet, false);
                    }
                }

                using (ResultSet commitResultSet = new ResultSet(this.Protocol, @"COMMIT", true, true))
                {
                    this.ExecuteInternal(commitResultSet, false);
                }

                transactionCompleted = true;
                return;
            }

            using (owner.LocalFailoverManager.StartUse())
            {
                try
                {
                    if (preparedTransactionId != System.Guid.Empty)
                    {
                        using (ResultSet preparedResultSet = new ResultSet(this.Protocol, string.Format(CultureInfo.CurrentCulture, @"COMMIT PREPARED '{0}'", preparedTransactionId), true, true))
                        {
                            this.ExecuteInternal(preparedResultSet);
                        }
                    }

                    using (ResultSet commitResultSet = new ResultSet(this.Protocol, @"COMMIT", true, true))
                    {
                        this.ExecuteInternal(commitResultSet);
                    }

                    transactionCompleted = true;
                }
                catch (global::System.Exception exception)
                {
                    owner.LocalFailoverManager.DoLocalFailoverEvent(owner, global::Devart.Common.ConnectionLostCause.Execute, global::Devart.Common.RetryMode.Raise, exception);
                    throw;
                }
            }
        }

        /// <summary>
        /// With no transaction this returns at once; otherwise it follows Commit's steps with
        /// ROLLBACK PREPARED and ROLLBACK.
        /// </summary>
        public override void Rollback()
        {
            if (Transaction == null)
            {
                return;
            }

            global::Devart.Common.DbConnectionBase owner = (global::Devart.Common.DbConnectionBase)Owner;
            if (owner == null)
            {
                if (preparedTransactionId != System.Guid.Empty)
                {
                    using (ResultSet preparedResultSet = new ResultSet(this.Protocol, string.Format(CultureInfo.CurrentCulture, @"ROLLBACK PREPARED '{0}'", preparedTransactionId), true, true))
                    {
                        this.ExecuteInternal(preparedResultSet, false);
                    }
                }

                using (ResultSet rollbackResultSet = new ResultSet(this.Protocol, @"ROLLBACK", true, true))
                {
                    this.ExecuteInternal(rollbackResultSet, false);
                }

                transactionCompleted = true;
                return;
            }

            using (owner.LocalFailoverManager.StartUse())
            {
                try
                {
                    if (preparedTransactionId != System.Guid.Empty)
                    {
                        using (ResultSet preparedResultSet = new ResultSet(this.Protocol, string.Format(CultureInfo.CurrentCulture, @"ROLLBACK PREPARED '{0}'", preparedTransactionId), true, true))
                        {
                            this.ExecuteInternal(preparedResultSet);
                        }
                    }

                    using (ResultSet rollbackResultSet = new ResultSet(this.Protocol, @"ROLLBACK", true, true))
                    {
                        this.ExecuteInternal(rollbackResultSet);
                    }

                    transactionCompleted = true;
                }
                catch (global::System.Exception exception)
                {
                    owner.LocalFailoverManager.DoLocalFailoverEvent(owner, global::Devart.Common.ConnectionLostCause.Execute, global::Devart.Common.RetryMode.Raise, exception);
                    throw;
                }
            }
        }

        /// <summary>
        /// Null until ConnectProtocol assigns a handler; Session, IsClosed and State all derive
        /// from it.
        /// </summary>
        public ProtocolBase Protocol
        {
            get
            {
                return this.protocol;
            }
        }

        /// <summary>
        /// Sends SET autocommit only when the value actually changes.
        /// </summary>
        public bool AutoCommit
        {
            get
            {
                return this.autoCommit;
            }
            set
            {
                if (value != this.autoCommit)
                {
                    this.SetAutoCommit(value);
                }
            }
        }

        public ProtocolVersion NegotiatedVersion
        {
            get
            {
                return this.Protocol.Version;
            }
        }

        /// <summary>
        /// True before any protocol exists and after its stream reports closed; Open uses this to
        /// decide whether to run the setup steps.
        /// </summary>
        private bool IsClosed
        {
            get
            {
                return this.Session == null || this.Session.IsClosed;
            }
        }

        public PgSqlStream Session
        {
            get
            {
                if (this.Protocol == null)
                {
                    return null;
                }

                return this.Protocol.Stream;
            }
        }

        public override string ServerVersion
        {
            get
            {
                return this.serverVersion;
            }
        }

        /// <summary>
        /// Reports UTF8 whenever the session encoding is UTF-8, even if CharacterSet is empty or
        /// spelled UNICODE; otherwise it returns the raw CharacterSet, which may be empty.
        /// </summary>
        public string ClientEncodingName
        {
            get
            {
                if (this.Session != null && this.Session.Encoding == System.Text.Encoding.UTF8)
                {
                    return @"UTF8";
                }

                return this.Options.CharacterSet;
            }
        }

        internal bool IntegerDatetimes
        {
            get
            {
                return this.integerDatetimes;
            }
        }

        internal int GeometryOid
        {
            get
            {
                return this.geometryOid;
            }
        }

        /// <summary>
        /// Built on first read and kept for later reads.
        /// </summary>
        internal PgSqlTypeInfoCache TypeCache
        {
            get
            {
                if (this.typeCache == null)
                {
                    this.CreateTypeCache();
                }

                return this.typeCache;
            }
        }

        /// <summary>
        /// Recomputed from serverVersion on every read; Open and ConfigureEncoding compare it as a
        /// string, through StartsWith of 07.03 and CompareTo of 08.01.
        /// </summary>
        public override string ServerVersionNormalized
        {
            get
            {
                return PgSqlConverter.NormalizeVersion(this.serverVersion);
            }
        }

        public override System.Data.ConnectionState State
        {
            get
            {
                if (this.IsClosed)
                {
                    return ConnectionState.Closed;
                }

                return ConnectionState.Open;
            }
        }

        /// <summary>
        /// Returns the database name from the options, not the host.
        /// </summary>
        public string DataSource
        {
            get
            {
                return this.Options.Database;
            }
        }

        public PgSqlConnectionOptions Options
        {
            get
            {
                return (PgSqlConnectionOptions)base.ConnectionOptions;
            }
        }
    }
}

#pragma warning restore 1591
