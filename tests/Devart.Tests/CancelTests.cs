/*
 * Checks that a command running a long server-side sleep can be stopped, either by calling Cancel
 * from another thread or by the connection's default command timeout. In both cases the same
 * connection and backend process must stay open afterwards. The first test polls the server's
 * activity view from a second connection so that the cancel goes out only once the sleep is really
 * running. The second test covers the timeout path under both protocol settings.
 */
namespace Devart.Tests
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// Job P12: cancelling a running command, and the command timeout.
    /// </summary>
    public class CancelTests
    {
        [Fact]
        public void CancelEndsARunningSleepWithTheServerCancelError()
        {
            using (var connection = TestServer.Open("Pooling=false"))
            using (var monitor = TestServer.Open("Pooling=false"))
            using (var command = new PgSqlCommand("SELECT pg_sleep(30)", connection))
            {
                // The backend process id is read before the sleep. Comparing it again at the end
                // shows that the cancel did not replace the session with a new one.
                int pid = TestServer.BackendPid(connection);
                // The canceller runs on another thread because ExecuteNonQuery below blocks this
                // one for the whole sleep. It polls through the monitor connection because the
                // main connection is busy.
                var canceller = Task.Run(() =>
                {
                    // Cancel once the server runs the sleep.
                    while (Convert.ToInt64(TestServer.Scalar(monitor, "SELECT count(*) FROM pg_stat_activity WHERE pid = :p0"
                        + " AND state = 'active' AND query LIKE '%pg_sleep(30)%'", pid)) == 0)
                    {
                        Thread.Sleep(50);
                    }
                    command.Cancel();
                });

                var watch = Stopwatch.StartNew();
                var error = Assert.Throws<PgSqlException>(() => command.ExecuteNonQuery());
                // 57014 is PostgreSQL's SQLSTATE for a query cancelled on request, so the server
                // ended the statement.
                Assert.Equal("57014", error.ErrorCode);
                // The 10-second bound is well under the 30-second sleep, so the sleep must have
                // ended early. The elapsed time is the failure message.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), watch.Elapsed.ToString());
                // Waiting on the task surfaces any exception thrown in the polling loop.
                canceller.Wait();

                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal(pid, TestServer.BackendPid(connection));
            }
        }

        [Theory]
        [InlineData("Pooling=false")]
        [InlineData("Pooling=false;Protocol=2")]
        public void CommandTimeoutCancelsTheCommandAndKeepsTheConnection(string extra)
        {
            // The connection is built unopened so that LocalFailover and the ConnectionLost
            // handler are in place before Open. Default Command Timeout=2 gives each command two
            // seconds.
            using (var connection = new PgSqlConnection(TestServer.With(extra + ";Default Command Timeout=2")))
            using (var monitor = TestServer.Open("Pooling=false"))
            using (var command = new PgSqlCommand("SELECT pg_sleep(30)", connection))
            {
                // A timeout is no lost connection: failover must not run the command again.
                connection.LocalFailover = true;
                // Counts ConnectionLost events. The handler also sets RetryMode.Raise, so a
                // lost-connection event could not retry the command either, and the count must
                // stay at zero.
                int lost = 0;
                connection.ConnectionLost += (sender, e) =>
                {
                    lost++;
                    e.RetryMode = Devart.Common.RetryMode.Raise;
                };
                connection.Open();
                int pid = TestServer.BackendPid(connection);

                var watch = Stopwatch.StartNew();
                var error = Assert.Throws<PgSqlException>(() => command.ExecuteNonQuery());
                // The range 1.5 to 6 seconds brackets the 2-second timeout with slack on both
                // sides.
                Assert.InRange(watch.Elapsed.TotalSeconds, 1.5, 6);
                // The inner TimeoutException marks the error as coming from the command timeout.
                Assert.IsType<TimeoutException>(error.InnerException);
                Assert.Equal(0, lost);

                // The server stopped the sleep, and the same backend runs the next command.
                Assert.Equal("idle", TestServer.BackendState(pid));
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal(pid, TestServer.BackendPid(connection));
            }
        }
    }
}
