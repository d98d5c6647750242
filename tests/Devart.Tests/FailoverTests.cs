/*
 * Kills the server backend under an open connection and checks what the client does next.
 * OpenWithFailover opens a non-pooled connection with LocalFailover on. Its ConnectionLost handler
 * records each event and the RetryMode the driver suggested, then overwrites RetryMode with the
 * test's chosen answer. Each test reads the backend pid, ends that backend through
 * TestServer.Terminate, and then runs a command, starts a transaction or queries. It then checks
 * the exception, the connection state, the pid of any new session and the single recorded event.
 * The last test repeats the loss with LocalFailover off.
 */
namespace Devart.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Devart.Common;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// Job P11: local failover after the server ended the backend.
    /// </summary>
    public class FailoverTests
    {
        /// <summary>
        /// The suggested mode is stored before the handler overwrites it, because the event args
        /// object in events is the same one whose RetryMode is then changed.
        /// </summary>
        private static PgSqlConnection OpenWithFailover(List<ConnectionLostEventArgs> events, List<RetryMode> suggested, RetryMode answer)
        {
            var connection = new PgSqlConnection(TestServer.With("Pooling=false"));
            connection.LocalFailover = true;
            connection.ConnectionLost += (sender, e) =>
            {
                events.Add(e);
                suggested.Add(e.RetryMode);
                e.RetryMode = answer;
            };
            connection.Open();
            return connection;
        }

        [Theory]
        [InlineData(RetryMode.Reexecute, false)]
        [InlineData(RetryMode.Reexecute, true)]
        [InlineData(RetryMode.Raise, false)]
        public void KilledBackendRaisesConnectionLost(RetryMode answer, bool prepare)
        {
            var events = new List<ConnectionLostEventArgs>();
            var suggested = new List<RetryMode>();
            using (var connection = OpenWithFailover(events, suggested, answer))
            using (var command = new PgSqlCommand("SELECT pg_backend_pid()", connection))
            {
                if (prepare)
                {
                    // When prepare is true, the loss also hits a statement prepared on the dead
                    // backend.
                    command.Prepare();
                }
                int pid = TestServer.BackendPid(connection);
                TestServer.Terminate(pid);

                if (answer == RetryMode.Reexecute)
                {
                    // Reexecute runs the command again on a new backend, so pg_backend_pid now
                    // returns a pid other than the killed one.
                    Assert.NotEqual(pid, Convert.ToInt32(command.ExecuteScalar()));
                    Assert.Equal(ConnectionState.Open, connection.State);
                }
                else
                {
                    // Raise hands the failure to the caller as 08006, and the connection ends up
                    // Closed.
                    Assert.Equal("08006", Assert.Throws<PgSqlException>(() => command.ExecuteScalar()).ErrorCode);
                    Assert.Equal(ConnectionState.Closed, connection.State);
                }
                var lost = Assert.Single(events);
                Assert.Equal(ConnectionLostCause.Execute, lost.Cause);
                Assert.Equal(ConnectionLostContext.None, lost.Context);
                // One event with AttemptNumber 1 shows the driver made one recovery attempt. The
                // driver suggests Reexecute whatever answer the handler gives.
                Assert.Equal(1, lost.AttemptNumber);
                Assert.Equal(RetryMode.Reexecute, suggested[0]);
            }
        }

        [Theory]
        [InlineData("Pooling=false")]
        [InlineData("Pooling=true;Max Pool Size=8")]
        public void LostTransactionSuggestsRaiseAndEndsQuietly(string extra)
        {
            using (var connection = new PgSqlConnection(TestServer.With(extra)))
            {
                var events = new List<ConnectionLostEventArgs>();
                connection.LocalFailover = true;
                connection.ConnectionLost += (sender, e) => events.Add(e);
                connection.Open();
                int pid = TestServer.BackendPid(connection);
                using (var transaction = connection.BeginTransaction())
                {
                    TestServer.Terminate(pid);
                    // The query fails with 08006 even though failover is on, because the lost
                    // session held an open transaction. Disposing that transaction afterwards must
                    // not throw.
                    Assert.Equal("08006", Assert.Throws<PgSqlException>(() => TestServer.Scalar(connection, "SELECT 1")).ErrorCode);
                }
                var lost = Assert.Single(events);
                Assert.Equal(ConnectionLostContext.InTransaction, lost.Context);
                // The handler leaves RetryMode alone here, so this is the driver's own suggestion
                // for a lost transaction.
                Assert.Equal(RetryMode.Raise, lost.RetryMode);
                Assert.Equal(ConnectionState.Closed, connection.State);

                // The next session starts without the lost transaction.
                connection.Open();
                // Reopening gives a new backend.
                Assert.NotEqual(pid, TestServer.BackendPid(connection));
                // SAVEPOINT fails with 25P01 because no transaction is active, which shows the
                // lost transaction did not carry over. A fresh BeginTransaction and Commit then
                // succeed.
                Assert.Equal("25P01", Assert.Throws<PgSqlException>(() => TestServer.Scalar(connection, "SAVEPOINT t_evt")).ErrorCode);
                connection.BeginTransaction().Commit();
            }
        }

        [Fact]
        public void BeginTransactionOnAKilledBackendBeginsOnANewOne()
        {
            var events = new List<ConnectionLostEventArgs>();
            var suggested = new List<RetryMode>();
            using (var connection = OpenWithFailover(events, suggested, RetryMode.Reexecute))
            {
                int pid = TestServer.BackendPid(connection);
                TestServer.Terminate(pid);

                // BeginTransaction sees the dead backend, raises ConnectionLost with cause
                // StartTransaction, and starts the transaction on a new backend once the handler
                // answers Reexecute.
                var transaction = connection.BeginTransaction();
                Assert.NotEqual(pid, TestServer.BackendPid(connection));
                transaction.Rollback();
                var lost = Assert.Single(events);
                Assert.Equal(ConnectionLostCause.StartTransaction, lost.Cause);
                Assert.Equal(RetryMode.Reexecute, suggested[0]);
            }
        }

        [Theory]
        [InlineData("Pooling=false")]
        [InlineData("Pooling=true;Max Pool Size=7")] // a pool of its own: the broken session must not come back
        public void WithoutLocalFailoverTheErrorReachesTheCallerAndClosesTheConnection(string extra)
        {
            using (var connection = TestServer.Open(extra))
            {
                int lost = 0;
                connection.ConnectionLost += (sender, e) => lost++;
                int pid = TestServer.BackendPid(connection);
                TestServer.Terminate(pid);

                // Without LocalFailover the 08006 goes straight to the caller.
                Assert.Equal("08006", Assert.Throws<PgSqlException>(() => TestServer.Scalar(connection, "SELECT 1")).ErrorCode);
                // The handler was attached but never called, so ConnectionLost fires only with
                // LocalFailover on.
                Assert.Equal(0, lost);
                Assert.Equal(ConnectionState.Closed, connection.State);
                // Open after the failure gives a new backend, not the broken session from the
                // pool.
                connection.Open();
                Assert.NotEqual(pid, TestServer.BackendPid(connection));
            }
        }
    }
}
