/*
 * Checks how server errors reach the caller. The thrown PgSqlException and the PgSqlError passed
 * to the connection's Error event must carry the same code, severity, message, detail, hint and
 * position. Both must also keep their fields through ISerializable. The constructor, run by xUnit
 * before each test, recreates a plpgsql function that raises an error with its own code, detail
 * and hint. A malformed SELECT supplies a syntax error that has a position.
 */
namespace Devart.Tests
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;
    using Devart.Common;
    using Devart.Data.PostgreSql;
    using Xunit;

    [Collection("t_sql")]
    public class ErrorTests
    {
        /// <summary>
        /// This is a constant so that it can be used in InlineData attributes as well as in code.
        /// </summary>
        private const string RaiseSql = "SELECT t_sql.fail(42)";

        public ErrorTests()
        {
            using (var connection = TestServer.Open())
            {
                // CREATE OR REPLACE lets this statement run again for every test instance without
                // failing.
                TestServer.Scalar(connection,
                    "CREATE OR REPLACE FUNCTION t_sql.fail(n int) RETURNS int LANGUAGE plpgsql AS $$ BEGIN " +
                    "RAISE EXCEPTION 'boom %', n USING DETAIL = 'the detail', HINT = 'the hint', ERRCODE = 'P0099'; END $$");
            }
        }

        /// <summary>
        /// The first row runs unprepared and the second prepared, so both execution paths must
        /// report errors. Position 15 is the 1-based offset of WHERE in SELECT 1 FROM WHERE. The
        /// raised error expects 0, meaning it has no position.
        /// </summary>
        [Theory]
        [InlineData(RaiseSql, true, "P0099", "boom 42", "the detail", "the hint", 0)]
        [InlineData("SELECT 1 FROM WHERE", false, "42601", "syntax error at or near \"WHERE\"", null, null, 15)]
        public void ServerErrorFieldsArrive(string sql, bool unprepared, string code, string message, string detail, string hint, int position)
        {
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand(sql, connection) { UnpreparedExecute = unprepared })
            {
                PgSqlError raised = null;
                connection.Error += (sender, e) => raised = e.Error;
                var error = Assert.Throws<PgSqlException>(() => command.ExecuteNonQuery());
                Assert.Equal(code, error.ErrorCode);
                Assert.Equal(Severity.Error, error.Severity);
                Assert.Equal(message, error.Message);
                // Fields the server leaves out are expected as empty strings, not null.
                Assert.Equal(detail ?? string.Empty, error.DetailMessage);
                Assert.Equal(hint ?? string.Empty, error.Hint);
                Assert.Equal(position, error.Position);

                Assert.NotNull(raised);
                Assert.Equal(code, raised.ErrorCode);
                Assert.Equal(Severity.Error, raised.Severity);
                Assert.Equal(message, raised.Message);
                Assert.Equal(detail ?? string.Empty, raised.DetailMessage);
                Assert.Equal(hint ?? string.Empty, raised.Hint);
                Assert.Equal(position, raised.Position);
                // ToString is expected to join severity, code and message with colons.
                Assert.Equal("Error: " + code + ": " + message, raised.ToString());
            }
        }

        /// <summary>
        /// Fills a SerializationInfo through GetObjectData and passes it to the (SerializationInfo,
        /// StreamingContext) constructor, as a formatter would, with no stream involved. The flags
        /// look only for non-public constructors, so the type must declare that constructor
        /// non-public.
        /// </summary>
        private static T RoundTrip<T>(ISerializable value)
        {
            var info = new SerializationInfo(typeof(T), new FormatterConverter());
            var context = new StreamingContext(StreamingContextStates.All);
            value.GetObjectData(info, context);
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { info, context }, null);
        }

        [Fact]
        public void ExceptionAndErrorSurviveSerialization()
        {
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand(RaiseSql, connection))
            {
                PgSqlError raised = null;
                connection.Error += (sender, e) => raised = e.Error;
                var error = Assert.Throws<PgSqlException>(() => command.ExecuteNonQuery());

                var copy = RoundTrip<PgSqlException>(error);
                Assert.Equal("P0099", copy.ErrorCode);
                Assert.Equal(Severity.Error, copy.Severity);
                Assert.Equal("boom 42", copy.Message);
                Assert.Equal("the detail", copy.DetailMessage);
                Assert.Equal("the hint", copy.Hint);
                // Position, call stack, line number and procedure name are compared with the
                // original rather than with literals, so only their survival matters, not their
                // values.
                Assert.Equal(error.Position, copy.Position);
                Assert.Equal(error.CallStack, copy.CallStack);
                Assert.Equal(error.LineNumber, copy.LineNumber);
                Assert.Equal(error.ProcedureName, copy.ProcedureName);

                var errorCopy = RoundTrip<PgSqlError>(raised);
                Assert.Equal("P0099", errorCopy.ErrorCode);
                Assert.Equal("boom 42", errorCopy.Message);
                Assert.Equal("the detail", errorCopy.DetailMessage);
                Assert.Equal("the hint", errorCopy.Hint);
                Assert.Equal(raised.ToString(), errorCopy.ToString());
            }
        }
    }
}
