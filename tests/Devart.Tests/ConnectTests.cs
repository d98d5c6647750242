namespace Devart.Tests
{
    using System.Data;
    using Devart.Data.PostgreSql;
    using Xunit;

    public class ConnectTests
    {
        [Theory]
        [InlineData("User Id=test")]
        [InlineData("User Id=test_clear")]
        [InlineData("User Id=test;Protocol=2")]
        [InlineData("User Id=test_clear;Protocol=2")]
        public void OpensAndQueriesWithEachLoginAndProtocol(string extra)
        {
            using (var connection = TestServer.Open(extra))
            {
                Assert.Equal(ConnectionState.Open, connection.State);
                var version = (string)TestServer.Scalar(connection, "SELECT version()");
                Assert.StartsWith("PostgreSQL 10.", version);
            }
        }

        [Fact]
        public void WrongPasswordGivesServerSqlState()
        {
            var connection = new PgSqlConnection(TestServer.With("Password=wrong"));
            var error = Assert.Throws<PgSqlException>(() => connection.Open());
            Assert.Equal("28P01", error.ErrorCode);
        }
    }
}
