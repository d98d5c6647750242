/*
 * Tests PgSqlConnectionStringBuilder and the connection's own setters as two ways to produce a
 * connection string. Values set on a builder must survive being written out and parsed again, and
 * synonym keys must collapse to one canonical spelling. Unknown or out-of-range keys must be
 * rejected when the connection is constructed. The password must drop out of ConnectionString
 * after Open unless Persist Security Info is true. Several tests finish by opening a real
 * connection, so a string that parses but cannot connect still fails.
 */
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
            // The copy parses the serialized string, so comparing it with the builder proves that
            // Protocol, Schema and MaxPoolSize are written out and read back.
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

        [Fact]
        public void SynonymsMapToOneKey()
        {
            const string rest = ";Connection Timeout=9;Character Set=c;Schema=s;Unprepared Execute=true;Validate Connection=true;" +
                "Integrated Security=true;Transaction Scope Local=true";
            // The canonical string is built from the primary key names. Each synonym variant must
            // serialize to exactly this text, which fixes both the key spellings and their order.
            var canonical = new PgSqlConnectionStringBuilder("User Id=u;Host=h;Password=p" + rest).ConnectionString;
            foreach (var synonyms in new[]
            {
                "uid=u;server=h;pwd=p;connect timeout=9;charset=c;initial schema=s;" +
                    "UnpreparedExecute=true;ValidateConnection=true;IntegratedSecurity=true;TransactionScopeLocal=true",
                "user=u;data source=h;Password=p" + rest,
            })
            {
                var builder = new PgSqlConnectionStringBuilder(synonyms);
                Assert.Equal(canonical, builder.ConnectionString);
                // Creating and disposing a connection checks that the connection's own parser also
                // accepts every synonym.
                new PgSqlConnection(synonyms).Dispose();
                // The first key name, for example uid or user, is used as written, so ContainsKey
                // and Remove must both accept a synonym.
                var user = synonyms.Substring(0, synonyms.IndexOf('='));
                Assert.True(builder.ContainsKey(user));
                Assert.True(builder.Remove(user));
                // The canonical text begins with User Id=u;, so cutting through the first
                // semicolon leaves Host=h;... and that must equal the string once the user key is
                // removed.
                Assert.Equal(canonical.Substring(canonical.IndexOf(';') + 1), builder.ConnectionString);
            }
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
            // ThrowsAny also accepts derived types such as ArgumentOutOfRangeException. The cases
            // cover an unknown key, Min Pool Size above Max Pool Size, zero or negative limits and
            // an unsupported protocol number.
            Assert.ThrowsAny<ArgumentException>(() => new PgSqlConnection(connectionString));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PasswordLeavesStringAfterOpenUnlessPersisted(bool persist)
        {
            // The bool is appended as True or False, so the builder must parse that casing.
            using (var connection = new PgSqlConnection(TestServer.With("Persist Security Info=" + persist)))
            {
                Assert.Contains("test", new PgSqlConnectionStringBuilder(connection.ConnectionString).Password);
                connection.Open();
                var password = new PgSqlConnectionStringBuilder(connection.ConnectionString).Password;
                // Before Open the password is present in both cases. After Open it must read back
                // empty unless it was persisted.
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
                // Each setter rewrites ConnectionString, so parsing it back shows what the setters
                // stored. Unicode and Charset are both set, and both are expected to be kept.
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
