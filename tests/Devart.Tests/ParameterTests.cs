/*
 * Checks how PgSqlCommand binds parameters against a live server. It covers colon and at-sign
 * named markers, numbered $n markers, positional question marks, nulls, many column types, special
 * floats, explicit type conversion and edits to the parameter collection. Each test opens its own
 * connection, builds a command, fills Parameters, runs it, and compares the returned row or scalar
 * with expected values. Most theories run once with UnpreparedExecute false and once with it true,
 * so both execution paths get the same inputs. Tests that write data drop and recreate their table
 * in schema t_sql first, so reruns start from an empty table.
 */
namespace Devart.Tests
{
    using System;
    using System.Data;
    using Devart.Data.PostgreSql;
    using Xunit;

    [Collection("t_sql")]
    public class ParameterTests
    {
        /// <summary>
        /// Runs the command and returns the first row's values as one array, so a test can check a
        /// whole row with a single Assert.Equal. The test fails if the query yields no row, and any
        /// later rows are ignored. The reader is disposed before returning, which leaves the
        /// connection free for the next command.
        /// </summary>
        private static object[] Row(PgSqlCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                return values;
            }
        }

        /// <summary>
        /// The same query is bound in three marker styles. Parameters are added in the order a, b,
        /// s, so $1..$3 pick them by position and the names x, y, z play no part. Worked: a=10 and
        /// b=3 give 100+10-3=107, s "it's" plus '!' gives "it's!", and the third column reuses a,
        /// which shows that one parameter may appear twice. The quote inside "it's" checks escaping
        /// when values are inlined.
        /// </summary>
        [Theory]
        [InlineData("SELECT 100 + :a - :b, :s || '!', :a", "a", "b", "s", false)]
        [InlineData("SELECT 100 + :a - :b, :s || '!', :a", "a", "b", "s", true)]
        [InlineData("SELECT 100 + @a - @b, @s || '!', @a", "@a", "@b", "@s", false)]
        [InlineData("SELECT 100 + $1 - $2, $3 || '!', $1", "x", "y", "z", false)]
        public void NamedAndNumberedMarkersBind(string sql, string a, string b, string s, bool unprepared)
        {
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand(sql, connection) { UnpreparedExecute = unprepared })
            {
                command.Parameters.AddWithValue(a, 10);
                command.Parameters.AddWithValue(b, 3);
                command.Parameters.AddWithValue(s, "it's");
                // The expected 107 is an int, so the arithmetic must come back as a 32-bit value,
                // not a wider type.
                Assert.Equal(new object[] { 107, "it's!", 10 }, Row(command));
            }
        }

        /// <summary>
        /// The '?' markers bind by position, whatever the parameter names are. The quoted '?' in
        /// the last column is literal text and must not count as a marker, so exactly three
        /// parameters are consumed and that column returns "?".
        /// </summary>
        [Fact]
        public void QuestionMarksBindInOrder()
        {
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand("SELECT 100 + ? - ?, ? || '!', '?'", connection))
            {
                command.Parameters.AddWithValue("first", 10);
                command.Parameters.AddWithValue("second", 3);
                command.Parameters.AddWithValue("third", "x");
                Assert.Equal(new object[] { 107, "x!", "?" }, Row(command));

                // Deriving parameters rebuilds the list with names generated by position, Param1
                // to Param3, as the assertion expects.
                PgSqlCommandBuilder.DeriveParameters(command);
                Assert.Equal(new[] { "Param1", "Param2", "Param3" }, new[] { command.Parameters[0].ParameterName, command.Parameters[1].ParameterName, command.Parameters[2].ParameterName });
            }
        }

        /// <summary>
        /// The text needs two parameters but only "a" is supplied. Execution must throw
        /// PgSqlException with this exact message, for named markers both prepared and unprepared
        /// and for positional markers.
        /// </summary>
        [Theory]
        [InlineData("SELECT :a, :b", false)]
        [InlineData("SELECT :a, :b", true)]
        [InlineData("SELECT ?, ?", false)]
        public void MissingParameterIsRefused(string sql, bool unprepared)
        {
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand(sql, connection) { UnpreparedExecute = unprepared })
            {
                command.Parameters.AddWithValue("a", 1);
                var error = Assert.Throws<PgSqlException>(() => command.ExecuteScalar());
                Assert.Equal("A parameter is missing.", error.Message);
                // The same connection must still run a plain query afterwards, which shows the
                // refused command left it usable.
                Assert.Equal(5, TestServer.Scalar(connection, "SELECT 5"));
            }
        }

        /// <summary>
        /// The two cases cross: prepared execution with DBNull.Value and unprepared execution with
        /// a C# null. Both must arrive as SQL NULL, so IS NULL is true and the value reads back as
        /// DBNull.Value. The CAST fixes the marker's type as int.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void NullValuesBindAsSqlNull(bool unprepared, bool dbNull)
        {
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand("SELECT CAST(:p AS int) IS NULL, CAST(:p AS int)", connection) { UnpreparedExecute = unprepared })
            {
                command.Parameters.Add("p", PgSqlType.Int).Value = dbNull ? DBNull.Value : null;
                Assert.Equal(new object[] { true, DBNull.Value }, Row(command));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TypedValuesRoundTripThroughATable(bool unprepared)
        {
            // The order must match both the table's columns and the names array, because index i
            // binds names[i] to values[i] and SELECT * returns columns in table order. "ch " fills
            // char(3) exactly, so padding cannot alter it. AddTicks(1234560) adds 0.123456
            // seconds, which is microsecond precision.
            var values = new object[]
            {
                42, 1234567890123L, (short)-7, 12.345m, 1.5d, 2.5f, true, "it's", "vc", "ch ", new byte[] { 0, 39, 92, 255 },
                new DateTime(2024, 2, 29), new TimeSpan(0, 13, 14, 15, 500), new DateTime(2024, 2, 29, 13, 14, 15).AddTicks(1234560),
                new DateTime(2024, 2, 29, 11, 14, 15), new TimeSpan(1, 2, 3, 4), new Guid("a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11"),
            };
            using (var connection = TestServer.Open())
            {
                // A UTC session time zone lets the timestamptz column read back as the same
                // DateTime that was written.
                TestServer.Scalar(connection, "SET TIME ZONE 'UTC'");
                TestServer.Scalar(connection, "DROP TABLE IF EXISTS t_sql.typed");
                TestServer.Scalar(connection,
                    "CREATE TABLE t_sql.typed (i int4, b int8, s int2, n numeric, d float8, r float4, f bool, t text, v varchar(5), " +
                    "c char(3), y bytea, dt date, tm time, ts timestamp, tz timestamptz, iv interval, u uuid)");
                using (var command = new PgSqlCommand(
                    "INSERT INTO t_sql.typed VALUES (:i, :b, :s, :n, :d, :r, :f, :t, :v, :c, :y, :dt, :tm, :ts, :tz, :iv, :u)", connection))
                {
                    command.UnpreparedExecute = unprepared;
                    string[] names = { "i", "b", "s", "n", "d", "r", "f", "t", "v", "c", "y", "dt", "tm", "ts", "tz", "iv", "u" };
                    for (int i = 0; i < names.Length; i++)
                    {
                        command.Parameters.AddWithValue(names[i], values[i]);
                    }

                    // a TimeSpan is inferred as time; an interval needs its type set
                    command.Parameters["iv"].PgSqlType = PgSqlType.Interval;
                    // ExecuteNonQuery returns the affected row count, which is 1 for this
                    // single-row insert.
                    Assert.Equal(1, command.ExecuteNonQuery());
                }
                using (var command = new PgSqlCommand("SELECT * FROM t_sql.typed", connection))
                {
                    // Comparing whole arrays checks each column's .NET type as well as its value,
                    // for example that int2 comes back as short and float4 as float.
                    Assert.Equal(values, Row(command));
                }
            }
        }

        /// <summary>
        /// NaN, positive infinity and a huge negative double are each sent as float8, and also cast
        /// to float for float4. Casting -1.5e300 to float gives negative infinity because it is out
        /// of float range. The expected array uses the same casts. Assert.Equal treats NaN as equal
        /// to NaN through double.Equals.
        /// </summary>
        [Theory]
        [InlineData(false, double.NaN)]
        [InlineData(true, double.PositiveInfinity)]
        [InlineData(true, -1.5e300)]
        public void SpecialFloatValuesBind(bool unprepared, double value)
        {
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand("SELECT CAST(:d AS float8), CAST(:r AS float4)", connection) { UnpreparedExecute = unprepared })
            {
                command.Parameters.AddWithValue("d", value);
                command.Parameters.AddWithValue("r", (float)value);
                Assert.Equal(new object[] { value, (float)value }, Row(command));
            }
        }

        /// <summary>
        /// Each value's .NET type differs from its declared type, so the provider must convert:
        /// "42" to int, "12.5" to decimal, 1 to true, a DateTime with a time to a bare date, a
        /// string to Guid, and 17 to text "17". The (object) casts make a string bind as the
        /// constructor's value, not as a string-typed argument.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExplicitTypesConvertTheValue(bool unprepared)
        {
            using (var connection = TestServer.Open())
            {
                TestServer.Scalar(connection, "DROP TABLE IF EXISTS t_sql.explicit");
                TestServer.Scalar(connection, "CREATE TABLE t_sql.explicit (i int4, n numeric, f bool, dt date, u uuid, t text)");
                using (var command = new PgSqlCommand("INSERT INTO t_sql.explicit VALUES (:i, :n, :f, :dt, :u, :t)", connection))
                {
                    command.UnpreparedExecute = unprepared;
                    command.Parameters.Add("i", PgSqlType.Int).Value = "42";
                    command.Parameters.Add(new PgSqlParameter("n", (object)"12.5") { DbType = DbType.Decimal });
                    command.Parameters.Add(new PgSqlParameter("f", 1) { DbType = DbType.Boolean });
                    command.Parameters.Add("dt", PgSqlType.Date).Value = new DateTime(2024, 2, 29, 13, 14, 15);
                    command.Parameters.Add(new PgSqlParameter("u", (object)"a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11") { DbType = DbType.Guid });
                    command.Parameters.Add("t", PgSqlType.Text).Value = 17;
                    Assert.Equal(1, command.ExecuteNonQuery());
                }
                using (var command = new PgSqlCommand("SELECT * FROM t_sql.explicit", connection))
                {
                    Assert.Equal(
                        new object[] { 42, 12.5m, true, new DateTime(2024, 2, 29), new Guid("a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11"), "17" },
                        Row(command));
                }

                // The parameter's type converter must produce an InstanceDescriptor whose Invoke
                // recreates a parameter that keeps Scale 2. Both values of SourceColumnNullMapping
                // are tried.
                foreach (bool nullMapping in new[] { false, true })
                {
                    var parameter = new PgSqlParameter("n", PgSqlType.Numeric) { Scale = 2, SourceColumnNullMapping = nullMapping };
                    var descriptor = (System.ComponentModel.Design.Serialization.InstanceDescriptor)
                        System.ComponentModel.TypeDescriptor.GetConverter(parameter).ConvertTo(parameter, typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor));
                    Assert.Equal(2, ((PgSqlParameter)descriptor.Invoke()).Scale);
                }
            }
        }

        /// <summary>
        /// Each edit to Parameters must be seen by the next execution. Trace: 1+2=3, then 10+20=30,
        /// then 10+5=15. Removing b fails, and b=7 gives 17. Removing a fails, and a=100 gives 107.
        /// After Clear, execution fails again.
        /// </summary>
        [Fact]
        public void CollectionChangesReachTheServer()
        {
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand("SELECT 0 + :a + :b", connection))
            {
                command.Parameters.Add("a", PgSqlType.Int).Value = 1;
                command.Parameters.Add(new PgSqlParameter("b", 2));
                Assert.Equal(3, command.ExecuteScalar());

                // Lookup by name and lookup by index reach the same parameter objects, so both
                // value changes take effect.
                command.Parameters["a"].Value = 10;
                command.Parameters[1].Value = 20;
                Assert.Equal(30, command.ExecuteScalar());

                // The index setter replaces the whole parameter object, and the new object's value
                // 5 is what gets sent.
                command.Parameters[1] = new PgSqlParameter("b", 5);
                Assert.Equal(15, command.ExecuteScalar());

                command.Parameters.Remove(command.Parameters["b"]);
                Assert.Throws<PgSqlException>(() => command.ExecuteScalar());
                command.Parameters.Add("b", PgSqlType.Int, 4).Value = 7;
                Assert.Equal(17, command.ExecuteScalar());

                command.Parameters.RemoveAt("a");
                Assert.Throws<PgSqlException>(() => command.ExecuteScalar());
                // The size and source-column arguments do not change binding, so the sum is
                // 100+7=107.
                command.Parameters.Add("a", PgSqlType.Int, 4, "source").Value = 100;
                Assert.Equal(107, command.ExecuteScalar());

                command.Parameters.Clear();
                Assert.Equal(0, command.Parameters.Count);
                Assert.Throws<PgSqlException>(() => command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Prepare creates a server-side statement that shows in pg_prepared_statements. Clearing
        /// the parameter list must unprepare the command and remove that statement on the server. A
        /// later execution still works after parameters are added again.
        /// </summary>
        [Fact]
        public void ChangedParameterListUnpreparesTheCommand()
        {
            // The pattern is split into two concatenated literals, so the counting query's own
            // text never contains the marker and cannot count itself. In LIKE, '_' matches any
            // single character.
            const string countSql = "SELECT count(*) FROM pg_prepared_statements WHERE statement LIKE '%t_sql_' || 'param_marker%'";
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand("SELECT 0 + :a AS t_sql_param_marker", connection))
            {
                command.Parameters.AddWithValue("a", 1);
                command.Prepare();
                Assert.True(command.IsPrepared);
                // count(*) returns bigint, hence the long 1L.
                Assert.Equal(1L, TestServer.Scalar(connection, countSql));

                command.Parameters.Clear();
                Assert.False(command.IsPrepared);
                Assert.Equal(0L, TestServer.Scalar(connection, countSql));

                command.Parameters.AddWithValue("a", 41);
                Assert.Equal(41, command.ExecuteScalar());
            }
        }
    }
}
