/*
 * Tests local transactions on PgSqlConnection, and distributed ones through TransactionScope,
 * against a schema named per process. The constructor recreates that schema and Dispose drops it;
 * because xUnit builds a new instance for each test, every test starts with an empty table. Each
 * test writes over its own connection and checks the committed state with Rows, which reads from a
 * separate unpooled, unenlisted session, so uncommitted rows show up as missing. Notices collects
 * the SQLSTATE codes of server warnings, so a test can assert that no stray BEGIN or ROLLBACK
 * reached the server. PreparedCheck joins as a second participant in order to watch the prepare
 * phase.
 */
namespace Devart.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Transactions;
    using Devart.Data.PostgreSql;
    using Xunit;
    using IsolationLevel = System.Data.IsolationLevel;

    /// <summary>
    /// Jobs P7 (local transactions) and P8 (System.Transactions). Each test gets a fresh table
    /// t_txn_&lt;process id&gt;.t (so that test runs of several processes do not meet) and reads its
    /// rows back over a connection of its own.
    /// </summary>
    public class TransactionTests : IDisposable
    {
        /// <summary>
        /// With pooling and enlistment off, setup and read-back sessions never join an ambient
        /// TransactionScope and never reuse a pooled session.
        /// </summary>
        private static readonly string Plain = TestServer.With("Pooling=false;Enlist=false");
        private static readonly string Schema = "t_txn_" + Environment.ProcessId;
        private static readonly string Table = Schema + ".t";

        public TransactionTests()
        {
            using (var connection = new PgSqlConnection(Plain))
            {
                connection.Open();
                // The three statements travel in one command; DROP IF EXISTS clears a schema that
                // an aborted run left behind.
                TestServer.Scalar(connection, "DROP SCHEMA IF EXISTS " + Schema + " CASCADE; CREATE SCHEMA " + Schema + "; CREATE TABLE " + Table + " (id int PRIMARY KEY)");
            }
        }

        public void Dispose()
        {
            using (var connection = new PgSqlConnection(Plain))
            {
                connection.Open();
                TestServer.Scalar(connection, "DROP SCHEMA " + Schema + " CASCADE");
            }
        }

        private static void Insert(PgSqlConnection connection, int id)
        {
            TestServer.Scalar(connection, "INSERT INTO " + Table + " VALUES (:p0)", id);
        }

        /// <summary>The committed rows, as seen by another session ("" for none).</summary>
        private static string Rows()
        {
            using (var connection = new PgSqlConnection(Plain))
            {
                connection.Open();
                var rows = TestServer.Scalar(connection, "SELECT string_agg(id::text, ',' ORDER BY id) FROM " + Table);
                // string_agg over zero rows yields NULL, which arrives as a non-string, so an
                // empty table returns "" and one with ids 1 and 3 returns "1,3".
                return rows is string ? (string)rows : "";
            }
        }

        /// <summary>The SQLSTATEs of the server notices and warnings the connection reports.</summary>
        private static List<string> Notices(PgSqlConnection connection)
        {
            var codes = new List<string>();
            // The handler stays attached for the connection's lifetime, so the returned list keeps
            // filling as later warnings arrive.
            connection.InfoMessage += (sender, e) =>
            {
                foreach (PgSqlError error in e.Errors)
                {
                    codes.Add(error.ErrorCode);
                }
            };
            return codes;
        }

        [Theory]
        [InlineData(IsolationLevel.Unspecified, "read committed")]
        [InlineData(IsolationLevel.Serializable, "serializable")]
        public void CommittedRowsStayWithEachIsolationLevel(IsolationLevel level, string serverLevel)
        {
            using (var connection = TestServer.Open())
            {
                var notices = Notices(connection);
                // Chaos is rejected with a server-side exception, and the connection stays usable
                // for the real BeginTransaction that follows.
                Assert.Throws<PgSqlException>(() => connection.BeginTransaction(IsolationLevel.Chaos));
                var transaction = connection.BeginTransaction(level);
                Assert.Equal(level, transaction.IsolationLevel);
                // For Unspecified, the test expects the server default, read committed.
                Assert.Equal(serverLevel, TestServer.Scalar(connection, "SHOW transaction_isolation"));
                Insert(connection, 1);
                // The row is still uncommitted, so the other session sees nothing until Commit.
                Assert.Equal("", Rows());
                transaction.Commit();
                Assert.Equal("1", Rows());
                transaction.Dispose();
                Assert.Equal("1", Rows());
                Assert.Empty(notices);
                // After Dispose, the transaction object no longer accepts Commit.
                Assert.Throws<InvalidOperationException>(() => transaction.Commit());
            }
        }

        [Fact]
        public void RollbackAndDisposeWithoutCommitSendOneRollback()
        {
            using (var connection = TestServer.Open())
            {
                var notices = Notices(connection);
                var transaction = connection.BeginTransaction();
                Insert(connection, 1);
                transaction.Rollback();
                Assert.Equal("", Rows());
                // No notices means Rollback sent a single ROLLBACK; a second one outside a
                // transaction would have drawn a warning.
                Assert.Empty(notices);

                // Disposing without Commit must roll back, so row 2 never becomes visible.
                using (connection.BeginTransaction())
                {
                    Insert(connection, 2);
                }
                Assert.Equal("", Rows());
                Assert.Empty(notices);

                // With no transaction open, the insert commits at once.
                Insert(connection, 3);
                Assert.Equal("3", Rows());

                // The transaction is neither kept nor disposed; Close alone must discard row 4.
                connection.BeginTransaction();
                Insert(connection, 4);
                connection.Close();
                Assert.Equal("3", Rows());
            }
        }

        [Fact]
        public void SavepointRollsBackOnlyWhatFollowedIt()
        {
            using (var connection = TestServer.Open())
            {
                var transaction = connection.BeginTransaction();
                Insert(connection, 1);
                // Rolling back to "first" undoes only row 2; the quoted, spaced name "Second
                // Point" checks that savepoint names are quoted.
                transaction.Save("first");
                Insert(connection, 2);
                transaction.Rollback("first");
                transaction.Save("Second Point");
                Insert(connection, 3);
                transaction.Release("Second Point");
                transaction.Commit();
                Assert.Equal("1,3", Rows());

                transaction = connection.BeginTransaction();
                transaction.Save("x");
                transaction.Release("x");
                // Once "x" is released it no longer exists, so the server answers with 3B001. The
                // aborted transaction is then cleared by the plain Rollback.
                Assert.Equal("3B001", Assert.Throws<PgSqlException>(() => transaction.Rollback("x")).ErrorCode);
                transaction.Rollback();
            }
        }

        [Theory]
        [InlineData(true, "1")]
        [InlineData(false, "")]
        public void ConnectionCommitAndRollbackEndTheTransaction(bool commit, string rows)
        {
            using (var connection = TestServer.Open())
            {
                var notices = Notices(connection);
                connection.BeginTransaction();
                Insert(connection, 1);
                if (commit)
                {
                    connection.Commit();
                }
                else
                {
                    connection.Rollback();
                }
                Assert.Equal(rows, Rows());
                Insert(connection, 2);
                // Worked values: after a commit, "1" plus ",2" gives "1,2"; after a rollback, ""
                // plus "2" gives "2". Either way, row 2 commits on its own.
                Assert.Equal(rows + (commit ? ",2" : "2"), Rows());
                Assert.Empty(notices);
            }
        }

        /// <summary>
        /// Only an enlisted connection refuses a local transaction. A second local one is not
        /// refused: its BEGIN only warns (25001) and both objects share one server transaction.
        /// </summary>
        [Fact]
        public void SecondBeginTransactionSharesTheOpenOneAndEnlistedRefuses()
        {
            using (var connection = TestServer.Open())
            {
                var notices = Notices(connection);
                connection.BeginTransaction();
                Insert(connection, 1);
                var second = connection.BeginTransaction();
                Insert(connection, 2);
                second.Rollback();
                Assert.Equal("", Rows());
                Assert.Equal(new[] { "25001" }, notices);
            }

            using (new TransactionScope())
            using (var connection = TestServer.Open("Enlist=true;Pooling=false"))
            {
                // Under an ambient scope the enlisted connection is already in a server
                // transaction, and the TransactionScope default of serializable shows on the
                // server.
                Assert.Throws<InvalidOperationException>(() => connection.BeginTransaction());
                Assert.Equal("serializable", TestServer.Scalar(connection, "SHOW transaction_isolation"));
            }
        }

        /// <summary>
        /// The server has no autocommit switch, so AutoCommit=false begins a transaction, and
        /// AutoCommit=true commits it. Close drops it, pooled or not, and the next Open begins the
        /// next one.
        /// </summary>
        [Theory]
        [InlineData("Pooling=false", "1")]
        [InlineData("Pooling=true;Connection Lifetime=701", "1")]
        public void AutoCommitOffBeginsATransaction(string extra, string rowsAfterClose)
        {
            // Both theory rows expect row 2 to be lost at Close, so a pooled session must not
            // carry the open transaction back into the pool.
            using (var connection = new PgSqlConnection(TestServer.With(extra)))
            {
                connection.AutoCommit = false;
                connection.Open();
                Insert(connection, 1);
                Assert.Equal("", Rows());
                // Switching AutoCommit back on is what commits row 1.
                connection.AutoCommit = true;
                Assert.Equal("1", Rows());

                connection.AutoCommit = false;
                Insert(connection, 2);
                Assert.Equal("1", Rows());
                connection.Close();
                Assert.Equal(rowsAfterClose, Rows());

                connection.Open();
                Insert(connection, 3);
                // After reopening, AutoCommit is still false, so row 3 waits; turning it on
                // commits it, giving "1,3".
                Assert.Equal(rowsAfterClose, Rows());
                connection.AutoCommit = true;
                Assert.Equal(rowsAfterClose + ",3", Rows());
            }
        }

        [Theory]
        [InlineData(false, true, "1")]
        [InlineData(false, false, "")]
        [InlineData(true, true, "1")]
        [InlineData(true, false, "")]
        public void ScopeCommitsWhenCompletedAndRollsBackOtherwise(bool twoPhase, bool complete, string rows)
        {
            // The flag is appended as its bool text, so the setting reads True or False.
            var extra = "Enlist=true;Pooling=false;Transaction Scope Local=" + twoPhase;
            var prepared = new PreparedCheck();
            using (var scope = new TransactionScope())
            {
                using (var connection = TestServer.Open(extra))
                {
                    Insert(connection, 1);
                    Assert.Equal("", Rows());
                    // A volatile enlistment makes the scope have two participants, which is what
                    // makes a prepare phase run when the scope completes.
                    System.Transactions.Transaction.Current.EnlistVolatile(prepared, EnlistmentOptions.None);
                }
                if (complete)
                {
                    scope.Complete();
                }
            }
            Assert.Equal(rows, Rows());
            // The two-phase path holds the row in a prepared transaction between the phases.
            Assert.Equal(complete ? (twoPhase ? 1L : 0L) : -1L, prepared.Count);
        }

        [Fact]
        public void CloseInsideScopeIsDeferredUntilTheScopeEnds()
        {
            int pid;
            using (var scope = new TransactionScope())
            {
                var connection = TestServer.Open("Enlist=true;Pooling=false");
                pid = TestServer.BackendPid(connection);
                Insert(connection, 1);
                // Close only detaches the object; the server session stays idle in transaction,
                // holding row 1, until the scope decides.
                connection.Close();
                Assert.Equal(ConnectionState.Closed, connection.State);
                Assert.Equal("idle in transaction", TestServer.BackendState(pid));
                scope.Complete();
            }
            Assert.Equal("1", Rows());
            // With pooling off, the deferred close ends the backend once the scope commits, so the
            // wait sees it gone.
            Assert.Null(TestServer.BackendState(pid, true));
        }

        /// <summary>
        /// A second participant: during the prepare phase it counts the prepared transactions that
        /// hold a lock on the table (prepared transactions hold locks without a pid; -1 when no prepare
        /// phase ran).
        /// </summary>
        private sealed class PreparedCheck : IEnlistmentNotification
        {
            /// <summary>
            /// -1 marks that Prepare was never called.
            /// </summary>
            public long Count = -1;

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                using (var connection = new PgSqlConnection(Plain))
                {
                    connection.Open();
                    // count(*) returns bigint, hence the cast to long; the regclass cast turns the
                    // table name into its relation id for pg_locks.
                    Count = (long)TestServer.Scalar(connection, "SELECT count(*) FROM pg_locks WHERE pid IS NULL AND relation = '" + Table + "'::regclass");
                }
                // Voting Prepared lets the transaction go on to commit.
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                enlistment.Done();
            }

            public void Rollback(Enlistment enlistment)
            {
                enlistment.Done();
            }

            public void InDoubt(Enlistment enlistment)
            {
                enlistment.Done();
            }
        }
    }
}
