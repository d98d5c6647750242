using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace Devart.Common {

    /// <summary>
    /// Base command: keeps the command properties, builds the SQL from CommandText and CommandType,
    /// keeps the prepared statement and runs every execution through InternalPrepare and
    /// InternalExecute of the derived command, inside the connection's local failover manager.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class DbCommandBase : System.Data.Common.DbCommand {

        private string commandText = string.Empty;
        private CommandType commandType = CommandType.Text;
        private int commandTimeout = 30;
        private bool designTimeVisible = true;
        private UpdateRowSource updatedRowSource = UpdateRowSource.Both;
        private bool parameterCheck;
        private IDisposable stmt;
        private string sql;
        private string storedProcSql;

        #region Properties

        [DefaultValue("")]
        public override string CommandText {
            get { return commandText; }
            set {
                if (value == null)
                    value = string.Empty;
                if (commandText != value) {
                    PropertyChanging();
                    commandText = value;
                    CheckTextParameters();
                }
            }
        }

        [DefaultValue(CommandType.Text)]
        public override CommandType CommandType {
            get { return commandType; }
            set {
                if (commandType != value) {
                    PropertyChanging();
                    commandType = value;
                    CheckTextParameters();
                }
            }
        }

        [DefaultValue(30)]
        public override int CommandTimeout {
            get { return commandTimeout; }
            set { commandTimeout = value; }
        }

        [Browsable(false)]
        [DefaultValue(true)]
        [DesignOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override bool DesignTimeVisible {
            get { return designTimeVisible; }
            set { designTimeVisible = value; }
        }

        [DefaultValue(UpdateRowSource.Both)]
        [Category("Update")]
        public override UpdateRowSource UpdatedRowSource {
            get { return updatedRowSource; }
            set { updatedRowSource = value; }
        }

        /// <summary>
        /// When set, parameters are derived from the command text (whenever the text changes; those
        /// of the same name keep their settings and values) or from the procedure description (on
        /// execution), and checked before execution. Changing it drops a prepared statement.
        /// </summary>
        [DefaultValue(false)]
        [Category("Behavior")]
        public bool ParameterCheck {
            get { return parameterCheck; }
            set {
                if (parameterCheck != value) {
                    PropertyChanging();
                    parameterCheck = value;
                    CheckTextParameters();
                }
            }
        }

        /// <summary>
        /// Sets ParameterCheck without dropping the prepared statement.
        /// </summary>
        internal void SetParameterCheck(bool value) {
            parameterCheck = value;
        }

        /// <summary>
        /// The statement kept by Prepare; null while the command is not prepared.
        /// </summary>
        protected IDisposable Stmt {
            get { return stmt; }
        }

        [Browsable(false)]
        public bool IsPrepared {
            get { return stmt != null; }
        }

        /// <summary>
        /// The SQL sent to the server, built by CreateSql. It is kept only while the command is
        /// prepared; otherwise it is built again on every use, because parameters and options may
        /// have changed.
        /// </summary>
        protected string Sql {
            get {
                if (sql == null || !IsPrepared)
                    sql = CreateSql();
                return sql;
            }
        }

        protected abstract ILocalFailoverManager LocalFailoverManager { get; }

        #endregion

        #region SQL and parameters

        /// <summary>
        /// Text: the command text; StoredProcedure: the call built by CreateStoredProcSql; TableDirect:
        /// the table read whole. With ParameterCheck the procedure is described once: its call is kept
        /// until a property it depends on changes.
        /// </summary>
        protected virtual string CreateSql() {
            switch (CommandType) {
                case CommandType.StoredProcedure:
                    if (!ParameterCheck)
                        return CreateStoredProcSql(CommandText);
                    if (storedProcSql == null)
                        storedProcSql = CreateStoredProcSql(CommandText);
                    return storedProcSql;
                case CommandType.TableDirect:
                    return "SELECT * FROM " + CommandText;
                default:
                    return CommandText;
            }
        }

        protected abstract string CreateStoredProcSql(string name);

        protected abstract void DescribeProcedure(string name);

        protected abstract void ParseSqlParameters(string sql);

        /// <summary>
        /// Fills the parameter collection: from the procedure description for stored procedures,
        /// from the parameter markers of the text otherwise.
        /// </summary>
        protected void CreateParameters() {
            if (CommandType == CommandType.StoredProcedure)
                DescribeProcedure(CommandText);
            else if (CommandType == CommandType.Text)
                ParseSqlParameters(CommandText);
        }

        /// <summary>
        /// With ParameterCheck, brings the parameters of a text command in line with its markers.
        /// </summary>
        private void CheckTextParameters() {
            if (parameterCheck && commandType == CommandType.Text)
                ParseSqlParameters(commandText);
        }

        protected abstract void ClearParameters();

        /// <summary>
        /// Called for a parameter made by CreateParameter. Such a parameter is not added to the
        /// collection (as DbCommand.CreateParameter defines); a derived command may keep it.
        /// </summary>
        protected virtual void SaveParameter(DbParameter parameter) {
        }

        /// <summary>
        /// A parameter of the collection changed in a way the prepared statement depends on.
        /// </summary>
        internal void NotifyDataContainerChanged() {
            if (IsPrepared)
                Unprepare();
            sql = null;
        }

        /// <summary>
        /// Called before a property the statement depends on changes: the prepared statement and the
        /// built SQL are dropped.
        /// </summary>
        protected void PropertyChanging() {
            if (IsPrepared)
                Unprepare();
            sql = null;
            storedProcSql = null;
        }

        #endregion

        #region Prepare

        public override void Prepare() {
            Utils.CheckConnectionOpen(Connection);
            if (IsPrepared)
                Unprepare();
            using (LocalFailoverManager.StartUse())
                while (true)
                    try {
                        stmt = InternalPrepare(false, 0, 0);
                        break;
                    } catch (Exception e) {
                        if (LocalFailoverManager.DoLocalFailoverEvent(this, ConnectionLostCause.Execute, RetryMode.Reexecute, e) == RetryMode.Raise)
                            throw;
                    }
            AddCommand();
        }

        /// <summary>
        /// Drops the prepared statement; a derived command releases it on the server first.
        /// </summary>
        public virtual void Unprepare() {
            bool wasPrepared = IsPrepared;
            stmt = null;
            sql = null;
            if (wasPrepared && Connection != null)
                RemoveCommand();
        }

        protected abstract IDisposable InternalPrepare(bool implicitPrepare, int startRecord, int maxRecords);

        protected abstract DbDataReader InternalExecute(CommandBehavior behavior, IDisposable stmt, int startRecord, int maxRecords);

        /// <summary>
        /// Registers a prepared command with its connection.
        /// </summary>
        protected abstract void AddCommand();

        protected abstract void RemoveCommand();

        protected abstract void AddDataReader(DbDataReader reader);

        #endregion

        #region Execute

        /// <summary>
        /// Prepares (unless prepared) and executes the command. A page of rows is read through a
        /// statement of its own, since the prepared one has no paging. A failure goes to the
        /// failover manager: a Reexecute answer runs the command again (preparing it again if it was
        /// prepared, since the statement is lost with the connection), Raise rethrows.
        /// </summary>
        private DbDataReader ExecuteReaderInternal(CommandBehavior behavior, int startRecord, int maxRecords) {
            Utils.CheckConnectionOpen(Connection);
            bool prepared = IsPrepared && startRecord == 0 && maxRecords == 0;
            using (LocalFailoverManager.StartUse())
                while (true)
                    try {
                        if (prepared && stmt == null)
                            stmt = InternalPrepare(false, 0, 0);
                        IDisposable statement = prepared ? stmt : InternalPrepare(true, startRecord, maxRecords);
                        DbDataReader reader = InternalExecute(behavior, statement, startRecord, maxRecords);
                        AddDataReader(reader);
                        return reader;
                    } catch (Exception e) {
                        if (LocalFailoverManager.DoLocalFailoverEvent(this, ConnectionLostCause.Execute, RetryMode.Reexecute, e) == RetryMode.Raise)
                            throw;
                        if (prepared)
                            stmt = null;
                    }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
            return ExecuteReaderInternal(behavior, 0, 0);
        }

        /// <summary>
        /// Executes the command and returns at most maxRecords rows starting at startRecord
        /// (0 for both: all rows).
        /// </summary>
        public DbDataReader ExecutePageReader(CommandBehavior behavior, int startRecord, int maxRecords) {
            return ExecuteReaderInternal(behavior, startRecord, maxRecords);
        }

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        public override int ExecuteNonQuery() {
            DbDataReader reader = ExecuteReaderInternal(CommandBehavior.Default, 0, 0);
            reader.Close();
            return reader.RecordsAffected;
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row.
        /// </summary>
        public override object ExecuteScalar() {
            DbDataReader reader = ExecuteReaderInternal(CommandBehavior.Default, 0, 0);
            try {
                if (reader.FieldCount > 0 && reader.Read())
                    return reader.GetValue(0);
                return null;
            } finally {
                reader.Close();
            }
        }

        public DbDataReader EndExecuteReader(IAsyncResult result) {
            Task<DbDataReader> task = result as Task<DbDataReader>;
            if (task == null)
                throw new ArgumentException("result");
            return task.GetAwaiter().GetResult();
        }

        #endregion
    }
}
