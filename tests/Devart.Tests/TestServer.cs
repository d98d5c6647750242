namespace Devart.Tests
{
    using System;
    using Devart.Data.PostgreSql;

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

        public static object Scalar(PgSqlConnection connection, string sql)
        {
            using (var command = new PgSqlCommand(sql, connection))
            {
                return command.ExecuteScalar();
            }
        }
    }
}
