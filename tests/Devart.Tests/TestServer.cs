namespace Devart.Tests
{
    using System;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// The test server's connection string: PGTEST_CONNECTION, else the local server that scripts/test-server.sh starts.
    /// </summary>
    internal static class TestServer
    {
        public static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("PGTEST_CONNECTION")
            ?? "Host=127.0.0.1;Port=5432;User Id=test;Password=test;Database=test";

        /// <summary>The connection string with some keys replaced or added ("key=value;...").</summary>
        public static string With(string extra)
        {
            var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = ConnectionString };
            var more = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = extra };
            foreach (string key in more.Keys)
            {
                builder[key] = more[key];
            }
            return builder.ConnectionString;
        }

        public static PgSqlConnection Open(string extra = null)
        {
            var connection = new PgSqlConnection(extra == null ? ConnectionString : With(extra));
            connection.Open();
            return connection;
        }

        /// <summary>Runs the SQL with the values bound to :p0, :p1, ...</summary>
        public static object Scalar(PgSqlConnection connection, string sql, params object[] values)
        {
            using (var command = new PgSqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        public static int BackendPid(PgSqlConnection connection)
        {
            return Convert.ToInt32(Scalar(connection, "SELECT pg_backend_pid()"));
        }

        /// <summary>Ends a backend from another session and waits until it is gone.</summary>
        public static void Terminate(int pid)
        {
            using (var killer = Open("Pooling=false;Enlist=false"))
            {
                Assert.Equal(true, Scalar(killer, "SELECT pg_terminate_backend(:p0)", pid));
            }
            Assert.Null(BackendState(pid, true));
        }

        /// <summary>
        /// The pg_stat_activity state of a backend, null when it is gone; with waitGone, waits up
        /// to 5 s for the backend to end.
        /// </summary>
        public static string BackendState(int pid, bool waitGone = false)
        {
            using (var connection = Open("Pooling=false;Enlist=false"))
            {
                var sql = "SELECT state FROM pg_stat_activity WHERE pid = :p0";
                var state = Scalar(connection, sql, pid);
                for (int i = 0; waitGone && state is string && i < 50; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    state = Scalar(connection, sql, pid);
                }
                return state as string;
            }
        }
    }

    /// <summary>
    /// A fixture that gives a test class or collection its own schema, made anew and dropped at the end.
    /// </summary>
    public abstract class TestSchema : IDisposable
    {
        private readonly string name;

        protected TestSchema(string name, params string[] setup)
        {
            this.name = name;
            using (var connection = TestServer.Open())
            {
                TestServer.Scalar(connection, "DROP SCHEMA IF EXISTS " + name + " CASCADE");
                TestServer.Scalar(connection, "CREATE SCHEMA " + name);
                foreach (var sql in setup)
                {
                    TestServer.Scalar(connection, sql);
                }
            }
        }

        public void Dispose()
        {
            using (var connection = TestServer.Open())
            {
                TestServer.Scalar(connection, "DROP SCHEMA IF EXISTS " + name + " CASCADE");
            }
        }
    }
}
