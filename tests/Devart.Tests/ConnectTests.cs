/*
 * Opens connections to the test server with different additions to the connection string. It then
 * checks what the driver reports: state, protocol version, server version, schema and database
 * switching, cloning, client encoding, and the errors from an unreachable host or a bad password.
 * The passing tests get their connection from TestServer.Open with an extra fragment. The failing
 * ones build a PgSqlConnection from TestServer.With, so the exception comes from Open itself.
 */
namespace Devart.Tests
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// Job P1: connect and disconnect.
    /// </summary>
    public class ConnectTests
    {
        /// <summary>
        /// Each row pairs a login with the protocol the connection must report: with no Protocol
        /// key the expected version is 3.0, and Protocol=2 must give 2.0.
        /// </summary>
        [Theory]
        [InlineData("User Id=test", ProtocolVersion.Ver30)]
        [InlineData("User Id=test_clear", ProtocolVersion.Ver30)]
        [InlineData("User Id=test;Protocol=2", ProtocolVersion.Ver20)]
        [InlineData("User Id=test_clear;Protocol=2", ProtocolVersion.Ver20)]
        public void OpensAndQueriesWithEachLoginAndProtocol(string extra, ProtocolVersion protocol)
        {
            using (var connection = TestServer.Open(extra))
            {
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal(protocol, connection.ProtocolVersion);
                // ServerVersion is expected to equal the full text that version() returns, not
                // just a number taken from it.
                var version = (string)TestServer.Scalar(connection, "SELECT version()");
                Assert.Equal(version, connection.ServerVersion);
                Assert.True(connection.Ping());
                // Close is called inside the using block so the Closed state can be checked before
                // Dispose runs.
                connection.Close();
                Assert.Equal(ConnectionState.Closed, connection.State);
            }
        }

        [Fact]
        public void DatabaseSchemaAndClone()
        {
            using (var connection = TestServer.Open("Initial Schema=pg_catalog"))
            {
                Assert.Equal("test", connection.Database);
                Assert.Equal("pg_catalog", connection.Schema);
                connection.Schema = "information_schema";
                Assert.Equal("information_schema", TestServer.Scalar(connection, "SELECT current_schema()"));

                // ChangeDatabase switches the open session, and current_database confirms the
                // switch on the server, not only in the property.
                connection.ChangeDatabase("postgres");
                Assert.Equal("postgres", TestServer.Scalar(connection, "SELECT current_database()"));

                // The clone is made after the switch. It is expected to start Closed and, once
                // opened, to connect to postgres rather than the starting database.
                using (var clone = (PgSqlConnection)connection.Clone())
                {
                    Assert.Equal(ConnectionState.Closed, clone.State);
                    clone.Open();
                    Assert.Equal("postgres", TestServer.Scalar(clone, "SELECT current_database()"));
                }
            }
        }

        [Theory]
        [InlineData("Unicode=true", "UTF8")]
        [InlineData("Charset=UTF8", "UTF8")]
        public void ClientEncodingCarriesNonAsciiText(string extra, string encoding)
        {
            using (var connection = TestServer.Open(extra))
            {
                Assert.Equal(encoding, TestServer.Scalar(connection, "SHOW client_encoding"));
                // The parameter text goes to the server and comes back with the 'ß' literal added,
                // so the client encoding is tested in both directions.
                using (var command = new PgSqlCommand("SELECT :t || 'ß'", connection))
                {
                    command.Parameters.AddWithValue("t", "Grüße, Ωμέγα, 日本");
                    Assert.Equal("Grüße, Ωμέγα, 日本ß", command.ExecuteScalar());
                }
            }
        }

        [Theory]
        [InlineData("Host=nonexistent.invalid")]
        [InlineData("Port=1")]
        public void UnreachableServerFailsWithinTimeout(string extra)
        {
            var connection = new PgSqlConnection(TestServer.With(extra + ";Connection Timeout=5;Pooling=false"));
            var watch = Stopwatch.StartNew();
            // The timeout is 5 seconds and the 10 second bound allows some slack. A bad host name
            // and a closed port must give the same SQLSTATE code and leave the connection Closed.
            var error = Assert.Throws<PgSqlException>(() => connection.Open());
            Assert.Equal("08006", error.ErrorCode);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var connection = new PgSqlConnection(TestServer.With("Password=wrong"));
            var error = Assert.Throws<PgSqlException>(() => connection.Open());
            Assert.Equal("28P01", error.ErrorCode);
            Assert.Equal(Severity.Fatal, error.Severity);
            Assert.Equal("password authentication failed for user \"test\"", error.Message);
        }
    }
}
