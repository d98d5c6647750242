namespace Devart.Tests
{
    using System;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// Job P2: the connection string builder and the connection's own setters.
    /// </summary>
    public class ConnectionStringTests
    {
        [Fact]
        public void BuilderRoundTripsAndOpens()
        {
            var builder = new PgSqlConnectionStringBuilder(TestServer.ConnectionString);
            builder.Protocol = ProtocolVersion.Ver20;
            builder.Schema = "pg_catalog";
            builder.MaxPoolSize = 7;
            var copy = new PgSqlConnectionStringBuilder(builder.ConnectionString);
            Assert.Equal(ProtocolVersion.Ver20, copy.Protocol);
            Assert.Equal(7, copy.MaxPoolSize);
            Assert.True(copy.EquivalentTo(builder, false));
            using (var connection = new PgSqlConnection(copy.ConnectionString))
            {
                connection.Open();
                Assert.Equal("pg_catalog", connection.Schema);
            }
        }

        [Theory]
        [InlineData("User Id", "uid", "user")]
        [InlineData("Host", "server", "data source")]
        [InlineData("Password", "pwd", "Password")]
        [InlineData("Connection Timeout", "connect timeout", "Connection Timeout")]
        [InlineData("Character Set", "charset", "Character Set")]
        [InlineData("Schema", "initial schema", "Schema")]
        [InlineData("Unprepared Execute", "UnpreparedExecute", "Unprepared Execute")]
        [InlineData("Validate Connection", "ValidateConnection", "Validate Connection")]
        [InlineData("Integrated Security", "IntegratedSecurity", "Integrated Security")]
        [InlineData("Transaction Scope Local", "TransactionScopeLocal", "Transaction Scope Local")]
        public void SynonymsMapToOneKey(string key, string synonym1, string synonym2)
        {
            var value = key.Contains("Timeout") ? "9" : key.Contains("Execute") || key.Contains("Local") || key.Contains("Connection") || key.Contains("Security") ? "True" : "v";
            var a = new PgSqlConnectionStringBuilder(synonym1 + "=" + value);
            var b = new PgSqlConnectionStringBuilder(synonym2 + "=" + value);
            Assert.True(a.ContainsKey(key));
            Assert.Equal(a[key].ToString(), b[key].ToString());
            Assert.Equal(value, a[key].ToString(), ignoreCase: true);
            new PgSqlConnection(synonym1 + "=" + value).Dispose();
            Assert.True(a.Remove(synonym1));
            Assert.Equal(b[key].ToString(), value, ignoreCase: true);
        }

        [Fact]
        public void Defaults()
        {
            var builder = new PgSqlConnectionStringBuilder();
            Assert.Equal(5432, builder.Port);
            Assert.Equal(15, builder.ConnectionTimeout);
            Assert.Equal(30, builder.DefaultCommandTimeout);
            Assert.True(builder.Pooling);
            Assert.Equal(0, builder.MinPoolSize);
            Assert.Equal(100, builder.MaxPoolSize);
            Assert.Equal(ProtocolVersion.Undefined, builder.Protocol);
            Assert.False(builder.PersistSecurityInfo);
            Assert.True(builder.Enlist);
        }

        [Theory]
        [InlineData("Nonsense Key=1")]
        [InlineData("Min Pool Size=5;Max Pool Size=3")]
        [InlineData("Max Pool Size=0")]
        [InlineData("Connection Timeout=-1")]
        [InlineData("Default Command Timeout=-1")]
        [InlineData("Connection Lifetime=-1")]
        [InlineData("Port=-1")]
        [InlineData("Protocol=4")]
        public void BadStringsAreRefused(string connectionString)
        {
            Assert.ThrowsAny<ArgumentException>(() => new PgSqlConnection(connectionString));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PasswordLeavesStringAfterOpenUnlessPersisted(bool persist)
        {
            using (var connection = new PgSqlConnection(TestServer.With("Persist Security Info=" + persist)))
            {
                Assert.Contains("test", new PgSqlConnectionStringBuilder(connection.ConnectionString).Password);
                connection.Open();
                var password = new PgSqlConnectionStringBuilder(connection.ConnectionString).Password;
                Assert.Equal(persist ? "test" : "", password);
            }
        }

        [Fact]
        public void ConnectionSettersRewriteTheString()
        {
            using (var connection = new PgSqlConnection())
            {
                connection.Host = "127.0.0.1";
                connection.Port = 5432;
                connection.UserId = "test";
                connection.Password = "test";
                connection.Database = "test";
                connection.ConnectionTimeout = 9;
                connection.Unicode = true;
                connection.Charset = "LATIN1";
                var builder = new PgSqlConnectionStringBuilder(connection.ConnectionString);
                Assert.Equal("127.0.0.1", builder.Host);
                Assert.Equal("test", builder.UserId);
                Assert.Equal(9, builder.ConnectionTimeout);
                Assert.True(builder.Unicode);
                Assert.Equal("LATIN1", builder.Charset);
                connection.Open();
                Assert.Equal("test", TestServer.Scalar(connection, "SELECT current_user"));
            }
        }
    }
}
