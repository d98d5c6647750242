/*
 * Provider-neutral ADO.NET code can create the PostgreSQL connection, command, adapter, parameter,
 * builder and enumerator objects through one factory. The file also defines three read-only event
 * argument types. They carry a server notification, a batch of informational messages, or a single
 * error. Each of these event classes has an internal constructor, so only this assembly builds
 * them; subscribers just read them.
 */
namespace Devart.Data.PostgreSql {
    
    
    [System.Runtime.InteropServices.ComVisible(true)]
    public class PgSqlProviderFactory : System.Data.Common.DbProviderFactory, System.IServiceProvider {
        
        private static object syncObject = null;
        
        /// <summary>
        /// System.Data.Common.DbProviderFactories finds a registered factory through a public
        /// static field named Instance. This shared object is created when the class is first
        /// initialized.
        /// </summary>
        public static PgSqlProviderFactory Instance = new PgSqlProviderFactory();
        
        public PgSqlProviderFactory() {
        }
        
        public override System.Data.Common.DbCommand CreateCommand() {
            return new PgSqlCommand();
        }
        
        public override System.Data.Common.DbConnection CreateConnection() {
            return new PgSqlConnection();
        }
        
        public override System.Data.Common.DbDataAdapter CreateDataAdapter() {
            return new PgSqlDataAdapter();
        }
        
        public override System.Data.Common.DbParameter CreateParameter() {
            return new PgSqlParameter();
        }
        
        public override System.Data.Common.DbDataSourceEnumerator CreateDataSourceEnumerator() {
            return new PgSqlDataSourceEnumerator();
        }
        
        /// <summary>
        /// This is true because CreateDataSourceEnumerator above always returns a new enumerator.
        /// </summary>
        public override bool CanCreateDataSourceEnumerator {
            get {
                return true;
            }
        }
        
        public override System.Data.Common.DbConnectionStringBuilder CreateConnectionStringBuilder() {
            return new PgSqlConnectionStringBuilder();
        }
        
        public override System.Data.Common.DbCommandBuilder CreateCommandBuilder() {
            PgSqlCommandBuilder b = new PgSqlCommandBuilder();
            // Quoted is switched on for every builder handed out through the factory.
            b.Quoted = true;
            return b;
        }
        
        /// <summary>
        /// The interface is implemented explicitly, so GetService is only reachable through an
        /// IServiceProvider reference. It returns null for every requested type.
        /// </summary>
        object System.IServiceProvider.GetService(System.Type serviceType) {
            return null;
        }
    }
    
    
    [System.Runtime.InteropServices.ComVisible(true)]
    public class PgSqlNotificationEventArgs : System.EventArgs {
        
        private int processId;
        
        private string condition;
        
        private string additionalMessage;
        
        /// <summary>
        /// The three values are stored as given, with no checks, and the properties below return
        /// them unchanged.
        /// </summary>
        internal PgSqlNotificationEventArgs(int processId, string condition, string additionalMessage) {
            this.processId = processId;
            this.condition = condition;
            this.additionalMessage = additionalMessage;
        }
        
        public int ProcessId {
            get {
                return this.processId;
            }
        }
        
        public string Condition {
            get {
                return this.condition;
            }
        }
        
        public string AdditionalMessage {
            get {
                return this.additionalMessage;
            }
        }
    }
    
    
    [System.Runtime.InteropServices.ComVisible(true)]
    public class PgSqlInfoMessageEventArgs : System.EventArgs {
        
        /// <summary>
        /// The event keeps its own collection, so later changes to the source collection do not
        /// alter it.
        /// </summary>
        private PgSqlErrorCollection errors = new PgSqlErrorCollection();
        
        internal PgSqlInfoMessageEventArgs(PgSqlErrorCollection sourceErrors) {
            // Entries are copied one by one in order. A null sourceErrors throws when Count is
            // read.
            for (int i = 0; (i < sourceErrors.Count); i = (i + 1)) {
                Errors.Add(sourceErrors[i]);
            }
        }
        
        public string Message {
            get {
                // When at least one error is present, the first error's text stands for the whole
                // batch. An empty collection yields an empty string, never null.
                if ((this.errors.Count > 0)) {
                    return this.errors[0].ToString();
                }
                return "";
            }
        }
        
        /// <summary>
        /// The property returns the event's own collection, so a subscriber that adds or removes
        /// entries changes what later readers see.
        /// </summary>
        public PgSqlErrorCollection Errors {
            get {
                return this.errors;
            }
        }
    }
    
    
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class PgSqlErrorEventArgs : System.EventArgs {
        
        private PgSqlError error;
        
        /// <summary>
        /// The error is stored exactly as passed, including null.
        /// </summary>
        internal PgSqlErrorEventArgs(PgSqlError error) {
            this.error = error;
        }
        
        public PgSqlError Error {
            get {
                return this.error;
            }
        }
    }
}
