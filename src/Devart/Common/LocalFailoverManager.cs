/*
 * Local failover is tracked per connection as a nested use count: StartUse increments it and
 * Dispose decrements it. Only the outermost scope decides whether reconnecting is forced. Only
 * that scope hands a lost-connection event to the connection, and it keeps the retry count across
 * those events. When the count drops back to zero, the retry state is reset for the next outermost
 * use.
 */
namespace Devart.Common {
    
    
    internal class DbMetaDataFactory {
        
        public DbMetaDataFactory(System.IO.Stream xmlStream, string serverVersion, string normalizedServerVersion) {
        }
        
        public virtual System.Data.DataTable GetSchema(System.Data.Common.DbConnection connection, DbConnectionInternal internalConnection, string collectionName, string[] restrictions) {
            return null;
        }
    }
    
    
    internal class LocalFailoverManager : ILocalFailoverManager {
        
        private DbConnectionBase connection;
        
        /// <summary>
        /// Nesting depth of StartUse calls not yet matched by Dispose.
        /// </summary>
        private int useCount;
        
        /// <summary>
        /// Passed by reference to OnConnectionLost, so the connection can advance it across
        /// repeated events within one outermost scope.
        /// </summary>
        private int retryCount;
        
        private bool forceReconnect;
        
        private RetryMode retryMode = RetryMode.Reexecute;
        
        internal LocalFailoverManager(DbConnectionBase connection) {
            this.connection = connection;
        }
        
        public ILocalFailoverManager StartUse() {
            return this.StartUse(false);
        }
        
        public ILocalFailoverManager StartUse(bool forceReconnect) {
            this.useCount = this.useCount + 1;
            // Only the outermost call records the flag. For example, StartUse(true) then a nested
            // StartUse(false) leaves forceReconnect true.
            if (this.useCount <= 1) {
                this.forceReconnect = forceReconnect;
            }
            // Returns itself so the caller can pair this call with Dispose.
            return this;
        }
        
        public RetryMode DoLocalFailoverEvent(object sender, ConnectionLostCause cause, RetryMode mode, System.Exception exception) {
            // Once a Raise request is seen, the mode stays Raise until the outermost Dispose.
            if (this.retryMode == RetryMode.Reexecute && mode == RetryMode.Raise) {
                this.retryMode = RetryMode.Raise;
            }
            if (this.useCount <= 1) {
                return this.connection.OnConnectionLost(sender, cause, mode, exception, ref this.retryCount, this.forceReconnect);
            }
            return RetryMode.Raise;
        }
        
        public void Dispose() {
            this.useCount = this.useCount - 1;
            // Reset happens only at depth zero, so an inner Dispose keeps the outer scope's retry
            // count and flag.
            if (this.useCount == 0) {
                this.retryMode = RetryMode.Reexecute;
                this.retryCount = 0;
                this.forceReconnect = false;
            }
        }
    }
}
