namespace Devart.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading;
    using Devart.Common;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// Job P11: local failover after the server ended the backend.
    /// </summary>
    public class FailoverTests
    {
        internal static int BackendPid(PgSqlConnection connection)
        {
            return Convert.ToInt32(TestServer.Scalar(connection, "SELECT pg_backend_pid()"));
        }

        private static void Terminate(int pid)
        {
            using (var killer = TestServer.Open("Pooling=false"))
            {
                Assert.Equal(true, TestServer.Scalar(killer, "SELECT pg_terminate_backend(" + pid + ")"));
                while (Convert.ToInt64(TestServer.Scalar(killer, "SELECT count(*) FROM pg_stat_activity WHERE pid = " + pid)) > 0)
                {
                    Thread.Sleep(50);
                }
            }
        }

        [Theory]
        [InlineData(RetryMode.Reexecute)]
        [InlineData(RetryMode.Raise)]
        public void KilledBackendRaisesConnectionLost(RetryMode answer)
        {
            using (var connection = new PgSqlConnection(TestServer.With("Pooling=false")))
            {
                connection.LocalFailover = true;
                connection.Open();
                var events = new List<ConnectionLostEventArgs>();
                var suggested = new List<RetryMode>();
                connection.ConnectionLost += (sender, e) =>
                {
                    events.Add(e);
                    suggested.Add(e.RetryMode);
                    e.RetryMode = answer;
                };
                int pid = BackendPid(connection);
                Terminate(pid);

                using (var command = new PgSqlCommand("SELECT pg_backend_pid()", connection))
                {
                    if (answer == RetryMode.Reexecute)
                    {
                        int newPid = Convert.ToInt32(command.ExecuteScalar());
                        Assert.NotEqual(pid, newPid);
                        Assert.Equal(ConnectionState.Open, connection.State);
                    }
                    else
                    {
                        Assert.Throws<PgSqlException>(() => command.ExecuteScalar());
                    }
                }
                var lost = Assert.Single(events);
                Assert.Equal(ConnectionLostCause.Execute, lost.Cause);
                Assert.Equal(1, lost.AttemptNumber);
                Assert.Equal(RetryMode.Reexecute, suggested[0]);
            }
        }

        [Fact]
        public void WithoutLocalFailoverTheErrorReachesTheCallerAndClosesTheConnection()
        {
            using (var connection = TestServer.Open("Pooling=false"))
            {
                int lost = 0;
                connection.ConnectionLost += (sender, e) => lost++;
                int pid = BackendPid(connection);
                Terminate(pid);

                Assert.Throws<PgSqlException>(() => TestServer.Scalar(connection, "SELECT 1"));
                Assert.Equal(0, lost);
                Assert.Equal(ConnectionState.Closed, connection.State);
                connection.Open();
                Assert.NotEqual(pid, BackendPid(connection));
            }
        }
    }
}
