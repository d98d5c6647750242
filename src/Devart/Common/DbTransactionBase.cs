using System;
using System.Data;
using System.Data.Common;

namespace Devart.Common {

    /// <summary>
    /// What a transaction is about to do, or has done, to its connection.
    /// </summary>
    public enum TransactionAction {
        Commit,
        Rollback
    }

    /// <summary>
    /// Base transaction. The derived transaction calls OnStateChanging before it commits or rolls
    /// back on its connection and OnStateChanged afterwards; both are hooks for derived classes.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class DbTransactionBase : System.Data.Common.DbTransaction {

        protected virtual void OnStateChanging(TransactionAction action, DbConnection connection) {
        }

        protected virtual void OnStateChanged(TransactionAction action, DbConnection connection) {
        }
    }
}
