/*
 * Checks connection pooling by watching which server backend process each PgSqlConnection gets,
 * through its pid, and that backend's reported state. Tests open, close and reopen connections,
 * then compare pids: the same pid means a pooled session was reused, and a different pid means a
 * new session. Lifetime, pool size, validation and pool clearing are each varied through the
 * connection string.
 */
namespace Devart.Tests
{
    using System;
    using System.Diagnostics;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// Job P9: connection pooling, checked by the server backend (pg_backend_pid) a connection
    /// gets. Each test has a connection string of its own (a distinct Connection Lifetime or
    /// Max Pool Size), so its pool is not shared with other tests.
    /// </summary>
    public class PoolingTests
    {
        /// <summary>
        /// With pooling on, Close leaves the backend idle and Open returns the same pid. With
        /// pooling off, the backend is not idle after Close and reopening gives a new pid. Both
        /// facts are asserted as equal to the pooled flag.
        /// </summary>
        [Theory]
        [InlineData("Pooling=true;Connection Lifetime=901", true)]
        [InlineData("Pooling=false;Connection Lifetime=901", false)]
        public void ClosedConnectionGoesBackToItsPool(string extra, bool pooled)
        {
            using (var connection = TestServer.Open(extra))
            {
                var pid = TestServer.BackendPid(connection);
                connection.Close();
                Assert.Equal(pooled, TestServer.BackendState(pid, !pooled) == "idle");
                connection.Open();
                Assert.Equal(pooled, pid == TestServer.BackendPid(connection));
            }
        }

        /// <summary>
        /// With a pool of one, second.Open must wait about the two-second Connection Timeout and
        /// then throw. The range of 1.9 to 10 seconds allows for timer slack and a slow server.
        /// Once first closes, second gets the freed session, with the same pid.
        /// </summary>
        [Fact]
        public void MaxPoolSizeMakesOpenWaitForConnectionTimeout()
        {
            var connectionString = TestServer.With("Max Pool Size=1;Connection Timeout=2;Connection Lifetime=902");
            using (var first = new PgSqlConnection(connectionString))
            using (var second = new PgSqlConnection(connectionString))
            {
                first.Open();
                var watch = Stopwatch.StartNew();
                Assert.Throws<InvalidOperationException>(() => second.Open());
                Assert.InRange(watch.Elapsed.TotalSeconds, 1.9, 10);

                var pid = TestServer.BackendPid(first);
                first.Close();
                second.Open();
                Assert.Equal(pid, TestServer.BackendPid(second));
            }
        }

        /// <summary>
        /// The timestamp is taken after first opened, and clock_timestamp gives real time, not the
        /// transaction start. Second's backend started earlier than that, so Min Pool Size must
        /// have opened it ahead of time, not on demand.
        /// </summary>
        [Fact]
        public void MinPoolSizeOpensSessionsAhead()
        {
            var connectionString = TestServer.With("Min Pool Size=3;Connection Lifetime=903");
            using (var first = new PgSqlConnection(connectionString))
            using (var second = new PgSqlConnection(connectionString))
            {
                first.Open();
                var before = (DateTime)TestServer.Scalar(first, "SELECT clock_timestamp()");
                second.Open();
                Assert.NotEqual(TestServer.BackendPid(first), TestServer.BackendPid(second));
                Assert.True((DateTime)TestServer.Scalar(second, "SELECT backend_start FROM pg_stat_activity WHERE pid = pg_backend_pid()") < before);
            }
        }

        /// <summary>
        /// The lifetime is one second, so after sleeping 1.5 seconds, Close must end the backend
        /// instead of pooling it, and Open then gets a new pid.
        /// </summary>
        [Fact]
        public void ExpiredConnectionIsNotReused()
        {
            using (var connection = TestServer.Open("Connection Lifetime=1;Max Pool Size=91"))
            {
                var pid = TestServer.BackendPid(connection);
                System.Threading.Thread.Sleep(1500);
                connection.Close();
                Assert.Null(TestServer.BackendState(pid, true));
                connection.Open();
                Assert.NotEqual(pid, TestServer.BackendPid(connection));
            }
        }

        /// <summary>
        /// The backend is terminated on the server while it sits idle in the pool. Validation must
        /// notice this and hand out a new session with a different pid.
        /// </summary>
        [Fact]
        public void ValidateConnectionSkipsABackendKilledWhileIdle()
        {
            using (var connection = TestServer.Open("Validate Connection=true;Connection Lifetime=904"))
            {
                var pid = TestServer.BackendPid(connection);
                connection.Close();
                TestServer.Terminate(pid);
                connection.Open();
                Assert.NotEqual(pid, TestServer.BackendPid(connection));
            }
        }

        /// <summary>
        /// Clearing closes the idle sessions at once and the busy ones when they come back.
        /// ClearAllPools clears every pool of the process; only this test uses it.
        /// </summary>
        [Theory]
        [InlineData(false, "Connection Lifetime=905")]
        [InlineData(true, "Connection Lifetime=906")]
        public void ClearPoolClosesIdleConnections(bool all, string extra)
        {
            using (var busy = TestServer.Open(extra))
            using (var idle = TestServer.Open(extra))
            {
                var busyPid = TestServer.BackendPid(busy);
                var idlePid = TestServer.BackendPid(idle);
                idle.Close();
                // This confirms that the closed connection really sits pooled and idle before the
                // clear.
                Assert.Equal("idle", TestServer.BackendState(idlePid));
                if (all)
                {
                    PgSqlConnection.ClearAllPools();
                }
                else
                {
                    PgSqlConnection.ClearPool(busy);
                }
                Assert.Null(TestServer.BackendState(idlePid, true));
                Assert.Equal(busyPid, TestServer.BackendPid(busy));
                busy.Close();
                Assert.Null(TestServer.BackendState(busyPid, true));
                idle.Open();
                // The busy backend was closed on its return, so its pid must not be handed out
                // again.
                Assert.NotEqual(busyPid, TestServer.BackendPid(idle));
            }
        }
    }
}
