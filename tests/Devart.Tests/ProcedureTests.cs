/*
 * Creates schema t_adp as a shared xUnit collection fixture and tests calling server functions
 * through PgSqlCommand with CommandType.StoredProcedure. It covers output and in-out parameters,
 * return values, overload choice, parameter derivation, refcursor results and composite return
 * types. Each test first runs CreateFunctions to recreate the functions and table rows. Several
 * theories repeat under Protocol=3 and Protocol=2 connection options.
 */
namespace Devart.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>Schema t_adp for the function, data adapter and command builder tests (one collection, run one after another).</summary>
    public sealed class AdpSchema : TestSchema
    {
        public AdpSchema() : base("t_adp")
        {
        }
    }

    /// <summary>
    /// xUnit creates one AdpSchema for every test class in collection "t_adp" and disposes it after
    /// they all finish.
    /// </summary>
    [CollectionDefinition("t_adp")]
    public class AdpCollection : ICollectionFixture<AdpSchema>
    {
    }

    [Collection("t_adp")]
    public class ProcedureTests
    {
        /// <summary>
        /// Exposes CreateStoredProcSql through a public method, so a test can compare the SQL text
        /// generated for a function call.
        /// </summary>
        private sealed class CallText : PgSqlCommand
        {
            public string Of(string name) { return CreateStoredProcSql(name); }
        }

        /// <summary>
        /// CREATE OR REPLACE, TRUNCATE and the DROP/CREATE of the type let this run before every
        /// test. Worked example for f_args: a=5, b=7 sets c to "a=5,b=7" and b to 12. f_over has
        /// int and text overloads. f_cur opens a cursor over rows with id &lt;= n. f_curs returns
        /// two cursors as OUT parameters.
        /// </summary>
        private static void CreateFunctions(PgSqlConnection connection)
        {
            TestServer.Scalar(connection, "CREATE OR REPLACE FUNCTION t_adp.f_args(a int, INOUT b int, OUT c text) AS $$ BEGIN c := 'a=' || a || ',b=' || b; b := a + b; END $$ LANGUAGE plpgsql");
            TestServer.Scalar(connection, "CREATE OR REPLACE FUNCTION t_adp.f_none() RETURNS int AS 'SELECT 1' LANGUAGE sql");
            TestServer.Scalar(connection, "CREATE OR REPLACE FUNCTION t_adp.f_add(a int, b int) RETURNS int AS 'SELECT a + b' LANGUAGE sql");
            TestServer.Scalar(connection, "CREATE OR REPLACE FUNCTION t_adp.f_over(a int) RETURNS text AS 'SELECT ''int '' || a' LANGUAGE sql");
            TestServer.Scalar(connection, "CREATE OR REPLACE FUNCTION t_adp.f_over(a text) RETURNS text AS 'SELECT ''text '' || a' LANGUAGE sql");
            TestServer.Scalar(connection, "CREATE TABLE IF NOT EXISTS t_adp.cur_rows (id int, name text)");
            // Truncating before the insert keeps exactly three rows, ids 1 to 3, however many
            // times this runs.
            TestServer.Scalar(connection, "TRUNCATE t_adp.cur_rows");
            TestServer.Scalar(connection, "INSERT INTO t_adp.cur_rows VALUES (1, 'one'), (2, 'two'), (3, 'three')");
            TestServer.Scalar(connection, "CREATE OR REPLACE FUNCTION t_adp.f_cur(n int) RETURNS refcursor AS $$ DECLARE c refcursor; BEGIN OPEN c FOR SELECT id, name FROM t_adp.cur_rows WHERE id <= n ORDER BY id; RETURN c; END $$ LANGUAGE plpgsql");
            TestServer.Scalar(connection, "CREATE OR REPLACE FUNCTION t_adp.f_curs(OUT c1 refcursor, OUT c2 refcursor) AS $$ BEGIN OPEN c1 FOR SELECT id FROM t_adp.cur_rows ORDER BY id; OPEN c2 FOR SELECT name FROM t_adp.cur_rows WHERE id = 2; END $$ LANGUAGE plpgsql");
            // CASCADE also drops f_pair, whose return type depends on pair, so the type must be
            // recreated before f_pair.
            TestServer.Scalar(connection, "DROP TYPE IF EXISTS t_adp.pair CASCADE");
            TestServer.Scalar(connection, "CREATE TYPE t_adp.pair AS (k int, v text)");
            TestServer.Scalar(connection, "CREATE OR REPLACE FUNCTION t_adp.f_pair(k int) RETURNS t_adp.pair AS 'SELECT k, ''v'' || k' LANGUAGE sql");
        }

        /// <summary>
        /// With ParameterCheck only a and b are supplied. The provider must learn from the server
        /// that b is InputOutput and that c is an output, then fill both after execution: b=5+7=12
        /// and c="a=5,b=7".
        /// </summary>
        [Theory]
        [InlineData("Protocol=3")]
        [InlineData("Protocol=2")]
        public void FunctionFillsOutputParametersWithParameterCheck(string protocol)
        {
            using (var connection = TestServer.Open(protocol))
            {
                CreateFunctions(connection);
                using (var command = new PgSqlCommand("t_adp.f_args", connection) { CommandType = CommandType.StoredProcedure, ParameterCheck = true })
                {
                    command.Parameters.AddWithValue("a", 5);
                    command.Parameters.AddWithValue("b", 7);
                    command.ExecuteNonQuery();
                    Assert.Equal(ParameterDirection.InputOutput, command.Parameters["b"].Direction);
                    Assert.Equal(12, command.Parameters["b"].Value);
                    Assert.Equal("a=5,b=7", command.Parameters["c"].Value);
                }
            }
        }

        /// <summary>
        /// Without ParameterCheck the parameter directions must be set by hand, and a ReturnValue
        /// parameter must be added to receive a function result.
        /// </summary>
        [Fact]
        public void FunctionFillsOutputParametersWithoutParameterCheck()
        {
            using (var connection = TestServer.Open())
            {
                CreateFunctions(connection);
                using (var command = new PgSqlCommand("t_adp.f_none", connection) { CommandType = CommandType.StoredProcedure })
                {
                    Assert.Equal(1, command.ExecuteScalar());
                }
                // A function with no arguments is called as a SELECT from it, with its result
                // column aliased as return_value.
                Assert.Equal("SELECT * from t_adp.f_none() AS return_value", new CallText { Connection = connection }.Of("t_adp.f_none"));

                using (var command = new PgSqlCommand("t_adp.f_args", connection) { CommandType = CommandType.StoredProcedure })
                {
                    command.Parameters.Add("a", PgSqlType.Int).Value = 2;
                    command.Parameters.Add("b", PgSqlType.Int).Value = 3;
                    command.Parameters["b"].Direction = ParameterDirection.InputOutput;
                    command.Parameters.Add("c", PgSqlType.Text).Direction = ParameterDirection.Output;
                    command.ExecuteNonQuery();
                    Assert.Equal(5, command.Parameters["b"].Value);
                    Assert.Equal("a=2,b=3", command.Parameters["c"].Value);

                    command.CommandText = "t_adp.f_add";
                    // Clearing first drops f_args's parameters and directions, so they do not
                    // carry over to f_add.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("a", 40);
                    command.Parameters.AddWithValue("b", 2);
                    // The return_value parameter receives the result, and ExecuteScalar yields the
                    // same value: 40+2=42.
                    command.Parameters.Add("return_value", PgSqlType.Int).Direction = ParameterDirection.ReturnValue;
                    Assert.Equal(42, command.ExecuteScalar());
                    Assert.Equal(42, command.Parameters["return_value"].Value);
                }
            }
        }

        [Fact]
        public void OverloadIsChosenBySuffix()
        {
            using (var connection = TestServer.Open())
            {
                CreateFunctions(connection);
                // The ":2" suffix selects one overload of f_over. The expected "text x" shows that
                // it resolves to the text variant here.
                using (var command = new PgSqlCommand("t_adp.f_over:2", connection) { CommandType = CommandType.StoredProcedure, ParameterCheck = true })
                {
                    command.Parameters.AddWithValue("a", "x");
                    Assert.Equal("text x", command.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// DeriveParameters fills the list from the function's definition, with names, directions
        /// and types. The derived list is then used directly: a=1 and b=1 give b=2 and c="a=1,b=1".
        /// </summary>
        [Fact]
        public void DeriveParametersDescribesTheFunction()
        {
            using (var connection = TestServer.Open())
            {
                CreateFunctions(connection);
                using (var command = new PgSqlCommand("t_adp.f_args", connection) { CommandType = CommandType.StoredProcedure })
                {
                    PgSqlCommandBuilder.DeriveParameters(command);
                    var described = new List<string>();
                    foreach (PgSqlParameter parameter in command.Parameters)
                    {
                        described.Add(parameter.ParameterName + " " + parameter.Direction + " " + parameter.PgSqlType);
                    }
                    Assert.Equal(new[] { "a Input Int", "b InputOutput Int", "c Output Text" }, described);

                    command.Parameters["a"].Value = 1;
                    command.Parameters["b"].Value = 1;
                    command.ExecuteNonQuery();
                    Assert.Equal(2, command.Parameters["b"].Value);
                    Assert.Equal("a=1,b=1", command.Parameters["c"].Value);
                }
            }
        }

        [Theory]
        [InlineData("Protocol=3")]
        [InlineData("Protocol=2")]
        public void RefcursorFunctionReturnsTheCursorRows(string protocol)
        {
            using (var connection = TestServer.Open(protocol))
            {
                CreateFunctions(connection);
                // A refcursor lives only until its transaction ends, so the call and the reading
                // happen inside one transaction that is committed afterwards.
                using (var transaction = connection.BeginTransaction())
                using (var command = new PgSqlCommand("t_adp.f_cur", connection) { CommandType = CommandType.StoredProcedure, ParameterCheck = true })
                {
                    command.Parameters.AddWithValue("n", 2);
                    var rows = new List<string>();
                    // The reader returns the cursor's rows, not the cursor itself. With n=2 these
                    // are ids 1 and 2 in id order.
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(reader.GetInt32(0) + ":" + reader.GetString(1));
                        }
                    }
                    Assert.Equal(new[] { "1:one", "2:two" }, rows);
                    transaction.Commit();
                }
            }
        }

        [Theory]
        [InlineData("Protocol=3")]
        [InlineData("Protocol=2")]
        public void SeveralRefcursorsAreReadOneByOne(string protocol)
        {
            using (var connection = TestServer.Open(protocol))
            {
                CreateFunctions(connection);
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = new PgSqlCommand("t_adp.f_curs", connection) { CommandType = CommandType.StoredProcedure, ParameterCheck = true })
                    {
                        // The two cursor outputs arrive as two result sets read through
                        // NextResult: ids 1 to 3 first, then the single row "two", with no third
                        // set.
                        using (var reader = command.ExecuteReader())
                        {
                            var ids = new List<int>();
                            while (reader.Read())
                            {
                                ids.Add(reader.GetInt32(0));
                            }
                            Assert.Equal(new[] { 1, 2, 3 }, ids);
                            Assert.True(reader.NextResult());
                            Assert.True(reader.Read());
                            Assert.Equal("two", reader.GetString(0));
                            Assert.False(reader.Read());
                            Assert.False(reader.NextResult());
                        }

                        // After the reader closes, the c2 parameter still holds a cursor object
                        // that can be read again and yields "two".
                        var second = (PgSqlCursor)command.Parameters["c2"].PgSqlValue;
                        using (var reader = second.GetDataReader())
                        {
                            Assert.True(reader.Read());
                            Assert.Equal("two", reader.GetString(0));
                        }
                    }

                    // Here the cursor arrives as an ordinary column of a plain query and is read
                    // with GetPgSqlCursor.
                    using (var command = new PgSqlCommand("SELECT 'x' AS tag, t_adp.f_cur(3) AS c", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        PgSqlCursor cursor = reader.GetPgSqlCursor(1);
                        // Opening another connection and reading a null refcursor in between
                        // checks that the cursor stays tied to its own connection, as the next
                        // assertion requires.
                        using (var other = TestServer.Open(protocol))
                        {
                            TestServer.Scalar(other, "SELECT CAST(NULL AS refcursor)");
                        }
                        Assert.Same(connection, ((PgSqlCursor)reader.GetProviderSpecificValue(1)).Connection);
                        // The reader is closed before the cursor is read, which frees the
                        // connection. f_cur(3) gives three rows whose ids equal the running count.
                        reader.Close();
                        using (var rows = cursor.GetDataReader())
                        {
                            int count = 0;
                            while (rows.Read())
                            {
                                count++;
                                Assert.Equal(count, rows.GetInt32(0));
                            }
                            Assert.Equal(3, count);
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        [Fact]
        public void CompositeReturnValueFillsARow()
        {
            using (var connection = TestServer.Open())
            {
                CreateFunctions(connection);
                using (var command = new PgSqlCommand("t_adp.f_pair", connection) { CommandType = CommandType.StoredProcedure })
                {
                    command.Parameters.AddWithValue("k", 4);
                    // A composite result read through ExecuteReader comes back as columns k and v,
                    // so k=4 gives 4 and "v4".
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        Assert.Equal(4, reader.GetInt32(reader.GetOrdinal("k")));
                        Assert.Equal("v4", reader.GetString(reader.GetOrdinal("v")));
                    }

                    // A ReturnValue parameter typed by the name "t_adp.pair" receives the
                    // composite as a PgSqlRow. With k set to 9, its fields read 9 and "v9".
                    command.Parameters.Add(new PgSqlParameter("return_value", "t_adp.pair") { Direction = ParameterDirection.ReturnValue });
                    command.Parameters["k"].Value = 9;
                    command.ExecuteNonQuery();
                    var row = (PgSqlRow)command.Parameters["return_value"].PgSqlValue;
                    Assert.Equal(9, row["k"]);
                    Assert.Equal("v9", row["v"]);
                }
            }
        }
    }
}
