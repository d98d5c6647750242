/*
 * Runs PgSqlCommand against a live server in schema t_sql. It checks row counts, scalars and
 * readers, the mapping of built-in types to .NET values, and multi-statement results. It also
 * covers batched fetching, paging, statement preparation and recovery after server errors. Several
 * theories run once with UnpreparedExecute off and once with it on, through the Command helper, so
 * both execution paths are checked. SqlSchema and SqlCollection attach every class marked with the
 * t_sql collection to one shared fixture, and xUnit runs those tests one after another.
 */
namespace Devart.Tests
{
    using System;
    using System.Data;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>Schema t_sql for the command, parameter and error tests (one collection, so they run one after another).</summary>
    public sealed class SqlSchema : TestSchema
    {
        /// <summary>
        /// Hands the schema name t_sql to the TestSchema base.
        /// </summary>
        public SqlSchema() : base("t_sql")
        {
        }
    }

    /// <summary>
    /// xUnit creates one SqlSchema for all classes marked [Collection("t_sql")] and shares it among
    /// them.
    /// </summary>
    [CollectionDefinition("t_sql")]
    public class SqlCollection : ICollectionFixture<SqlSchema>
    {
    }

    [Collection("t_sql")]
    public class CommandTests
    {
        private static PgSqlCommand Command(PgSqlConnection connection, string sql, bool unprepared)
        {
            // UnpreparedExecute selects the execution path that the theories compare.
            return new PgSqlCommand(sql, connection) { UnpreparedExecute = unprepared };
        }

        private static int NonQuery(PgSqlConnection connection, string sql, bool unprepared = false)
        {
            // Builds and disposes a new command for each call and returns the affected row count
            // from ExecuteNonQuery.
            using (var command = Command(connection, sql, unprepared))
            {
                return command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void NonQueryScalarAndReaderReturnServerValues()
        {
            using (var connection = TestServer.Open())
            {
                NonQuery(connection, "DROP TABLE IF EXISTS t_sql.items");
                NonQuery(connection, "CREATE TABLE t_sql.items (id int PRIMARY KEY, name varchar(20))");
                // The counts are 3 rows inserted, then 2 updated (ids 2 and 3). One row is
                // deleted, and a repeated delete that matches nothing returns 0.
                Assert.Equal(3, NonQuery(connection, "INSERT INTO t_sql.items VALUES (1, 'a'), (2, 'b'), (3, 'c')"));
                Assert.Equal(2, NonQuery(connection, "UPDATE t_sql.items SET name = name || 'x' WHERE id >= 2"));
                Assert.Equal(1, NonQuery(connection, "DELETE FROM t_sql.items WHERE id = 3"));
                Assert.Equal(0, NonQuery(connection, "DELETE FROM t_sql.items WHERE id = 3"));

                using (var command = new PgSqlCommand("SELECT count(*) FROM t_sql.items", connection))
                {
                    // count(*) is bigint, so the scalar is a boxed long 2L, not an int.
                    Assert.Equal(2L, command.ExecuteScalar());
                    command.CommandText = "SELECT id FROM t_sql.items WHERE id = 99";
                    // ExecuteScalar returns null, not DBNull, when the query yields no row.
                    Assert.Null(command.ExecuteScalar());
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.False(reader.HasRows);
                        Assert.False(reader.Read());
                    }

                    command.CommandText = "SELECT id, name FROM t_sql.items ORDER BY id";
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.True(reader.HasRows);
                        // RecordsAffected is -1 for a plain SELECT.
                        Assert.Equal(-1, reader.RecordsAffected);
                        Assert.Equal(1, reader.GetOrdinal("name"));
                        Assert.True(reader.Read());
                        Assert.Equal("a", reader.GetString(1));
                        Assert.True(reader.Read());
                        // Row 2 shows the earlier update (b became bx). Row 3 was deleted, so a
                        // third Read finds nothing.
                        Assert.Equal("bx", reader["name"]);
                        Assert.False(reader.Read());
                    }
                }
            }
        }

        private const string AllTypesSql =
            "SELECT 42::int4, 1234567890123::int8, (-7)::int2, 12.345::numeric, 1.5::float8, 2.5::float4, true, " +
            "'abc'::text, 'vc'::varchar(5), 'ch'::char(3), '\\x0102ff'::bytea, '2024-02-29'::date, '13:14:15.5'::time, " +
            "'2024-02-29 13:14:15.123456'::timestamp, '2024-02-29 13:14:15+02'::timestamptz, '1 day 02:03:04'::interval, " +
            "'a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11'::uuid, 12.34::money, 1234::oid, " +
            "123456789012345678.123456789::numeric, 100000000.0000::numeric, 0.00::numeric, NULL::int4";

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EveryBuiltInTypeReadsTheSameOnBothPaths(bool unprepared)
        {
            // The expected array lists the .NET value, and so the type, that each column must map
            // to, in select order. char(3) pads ch to "ch ", time .5 becomes 500 ms, money maps to
            // double and oid to int.
            var expected = new object[]
            {
                42, 1234567890123L, (short)-7, 12.345m, 1.5d, 2.5f, true,
                "abc", "vc", "ch ", new byte[] { 1, 2, 255 }, new DateTime(2024, 2, 29), new TimeSpan(0, 13, 14, 15, 500),
                new DateTime(2024, 2, 29, 13, 14, 15).AddTicks(1234560), new DateTime(2024, 2, 29, 11, 14, 15), new TimeSpan(1, 2, 3, 4),
                new Guid("a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11"), 12.34d, 1234, 123456789012345678.123456789m, 100000000.0000m, 0.00m, DBNull.Value,
            };
            var names = new[]
            {
                "INT", "BIGINT", "SMALLINT", "NUMERIC", "DOUBLE", "REAL", "BOOLEAN", "TEXT", "VARCHAR", "CHAR", "BYTEA", "DATE", "TIME",
                "TIMESTAMP", "TIMESTAMPTZ", "INTERVAL", "UUID", "MONEY", "OID", "NUMERIC", "NUMERIC", "NUMERIC", "INT",
            };
            using (var connection = TestServer.Open())
            {
                // Fixes the session zone so that the timestamptz result does not depend on the
                // server's setting.
                NonQuery(connection, "SET TIME ZONE 'UTC'");
                using (var command = Command(connection, AllTypesSql, unprepared))
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    // Equal compares the arrays element by element, and compares the byte array by
                    // content.
                    Assert.Equal(expected, values);
                    // The loop stops before the last column because expected holds DBNull there,
                    // and DBNull's type says nothing about the int4 column.
                    for (int i = 0; i < expected.Length - 1; i++)
                    {
                        Assert.Equal(expected[i].GetType(), reader.GetFieldType(i));
                        Assert.Equal(names[i], reader.GetDataTypeName(i));
                    }

                    Assert.Equal(42, reader.GetInt32(0));
                    Assert.Equal(1234567890123L, reader.GetInt64(1));
                    Assert.Equal(-7, reader.GetInt16(2));
                    Assert.Equal(12.345m, reader.GetDecimal(3));
                    Assert.Equal(1.5d, reader.GetDouble(4));
                    Assert.Equal(2.5f, reader.GetFloat(5));
                    Assert.True(reader.GetBoolean(6));
                    Assert.Equal("vc", reader.GetString(8));
                    var bytes = new byte[2];
                    // Copies 2 bytes starting at offset 1, so the first byte, 01, is skipped.
                    Assert.Equal(2, reader.GetBytes(10, 1, bytes, 0, 2));
                    Assert.Equal(new byte[] { 2, 255 }, bytes);
                    Assert.Equal(new DateTime(2024, 2, 29), reader.GetDateTime(11));
                    Assert.Equal(new TimeSpan(1, 2, 3, 4), reader.GetTimeSpan(15));
                    Assert.Equal(new Guid("a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11"), reader.GetGuid(16));
                    // decimal.GetBits compares scale as well as value. 100000000.0000 must keep
                    // four decimal places and 0.00 two, which plain equality would ignore.
                    Assert.Equal(decimal.GetBits(100000000.0000m), decimal.GetBits(reader.GetDecimal(20)));
                    Assert.Equal(decimal.GetBits(0.00m), decimal.GetBits((decimal)reader.GetValue(21)));
                    Assert.True(reader.IsDBNull(22));
                    Assert.False(reader.Read());
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetCharsCountsCharactersOfNonAsciiText(bool unprepared)
        {
            // ñ and € take more than one byte in UTF-8, so every offset and count below must be in
            // characters.
            using (var connection = TestServer.Open("Unicode=true"))
            using (var command = Command(connection, "SELECT 'añb€cd'::text", unprepared))
            using (var reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                // A null buffer returns the field's full length: 6 characters.
                Assert.Equal(6, reader.GetChars(0, 0, null, 0, 0));
                var chars = new char[5];
                // Starting at character 2, three characters go into the buffer at index 1: b, €
                // and c.
                Assert.Equal(3, reader.GetChars(0, 2, chars, 1, 3));
                Assert.Equal("b€c", new string(chars, 1, 3));
                // Asking for 5 characters from index 4 returns only the 2 that remain, c and d.
                Assert.Equal(2, reader.GetChars(0, 4, chars, 0, 5));
                Assert.Equal("cd", new string(chars, 0, 2));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SeveralStatementsGiveSeveralResults(bool unprepared)
        {
            using (var connection = TestServer.Open())
            {
                NonQuery(connection, "DROP TABLE IF EXISTS t_sql.multi");
                NonQuery(connection, "CREATE TABLE t_sql.multi (v int)");
                // The literal 'x;y' and the trailing comment contain semicolons that must not
                // split statements, and :a is bound across the batch.
                const string sql = "INSERT INTO t_sql.multi VALUES (:a), (2); SELECT 'x;y' AS s, 2 AS n; " +
                    "UPDATE t_sql.multi SET v = v * 10; SELECT v FROM t_sql.multi ORDER BY v; -- end ;\n";
                using (var command = Command(connection, sql, unprepared))
                {
                    command.Parameters.AddWithValue("a", 1);
                    using (var reader = command.ExecuteReader())
                    {
                        // RecordsAffected sums the non-SELECT statements: 2 rows inserted plus 2
                        // updated gives 4.
                        Assert.Equal(4, reader.RecordsAffected);
                        Assert.Equal(2, reader.FieldCount);
                        Assert.Equal("s", reader.GetName(0));
                        Assert.True(reader.Read());
                        Assert.Equal("x;y", reader.GetString(0));
                        Assert.Equal(2, reader.GetInt32(1));
                        Assert.False(reader.Read());

                        // Only the two SELECTs produce result sets. The INSERT and UPDATE add
                        // none.
                        Assert.True(reader.NextResult());
                        Assert.Equal(1, reader.FieldCount);
                        Assert.Equal("v", reader.GetName(0));
                        Assert.True(reader.Read());
                        // The UPDATE multiplied the inserted 1 and 2 by 10.
                        Assert.Equal(10, reader.GetInt32(0));
                        Assert.True(reader.Read());
                        Assert.Equal(20, reader.GetInt32(0));
                        Assert.False(reader.Read());
                        Assert.False(reader.NextResult());
                    }
                }
                // The table holds exactly 10 and 20, so the batch ran once.
                Assert.Equal(2L, TestServer.Scalar(connection, "SELECT count(*) FROM t_sql.multi WHERE v IN (10, 20)"));
            }
        }

        [Fact]
        public void InsertOidIsTheNewRowsOid()
        {
            using (var connection = TestServer.Open())
            {
                NonQuery(connection, "DROP TABLE IF EXISTS t_sql.with_oids");
                // WITH OIDS gives each row a system oid. InsertOid must equal the one the server
                // gave the single inserted row.
                NonQuery(connection, "CREATE TABLE t_sql.with_oids (v int) WITH OIDS");
                using (var command = new PgSqlCommand("INSERT INTO t_sql.with_oids VALUES (7)", connection))
                {
                    Assert.Equal(1, command.ExecuteNonQuery());
                    var oid = (long)TestServer.Scalar(connection, "SELECT oid::int8 FROM t_sql.with_oids WHERE v = 7");
                    Assert.NotEqual(0L, oid);
                    Assert.Equal(oid, command.InsertOid);
                }
            }
        }

        [Theory]
        [InlineData(false, 7, false)]
        [InlineData(false, 7, true)]
        [InlineData(false, 0, false)]
        [InlineData(true, 0, false)]
        public void ReaderFetchesRowsInBatches(bool fetchAll, int fetchSize, bool prepare)
        {
            using (var connection = TestServer.Open())
            {
                using (var command = new PgSqlCommand("SELECT x, 'row ' || x FROM generate_series(1, 1234) x", connection))
                {
                    command.FetchAll = fetchAll;
                    command.FetchSize = fetchSize;
                    if (prepare)
                    {
                        command.Prepare();
                    }
                    long sum = 0;
                    int count = 0;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            count++;
                            sum += reader.GetInt32(0);
                            // Each row's text must match the running count, so no row is lost or
                            // repeated across batch boundaries.
                            Assert.Equal("row " + count, reader.GetString(1));
                        }
                    }
                    Assert.Equal(1234, count);
                    // The sum of 1 to 1234 is 1234 * 1235 / 2 = 761995.
                    Assert.Equal(1234L * 1235 / 2, sum);

                    // a reader closed before its last batch leaves the connection usable
                    using (var reader = command.ExecuteReader())
                    {
                        // Only 10 rows are read, so the reader is disposed with rows still
                        // unfetched. The same command must still run afterwards and return the
                        // first x, 1.
                        for (int i = 1; i <= 10; i++)
                        {
                            Assert.True(reader.Read());
                            Assert.Equal(i, reader.GetInt32(0));
                        }
                    }
                    Assert.Equal(1, command.ExecuteScalar());
                }
                // The connection also answers a new command after the one above is disposed.
                Assert.Equal(3, TestServer.Scalar(connection, "SELECT 3"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PageReaderReturnsTheRequestedRows(bool unprepared)
        {
            using (var connection = TestServer.Open())
            using (var command = Command(connection, "SELECT x FROM generate_series(1, 100) x ORDER BY x", unprepared))
            using (var reader = command.ExecutePageReader(CommandBehavior.Default, 10, 5))
            {
                for (int x = 11; x <= 15; x++)
                {
                    Assert.True(reader.Read());
                    Assert.Equal(x, reader.GetInt32(0));
                }
                Assert.False(reader.Read());
            }
        }

        [Fact]
        public void PreparedCommandRunsTwiceAndUnprepares()
        {
            // The marker is split into two literals so that this query's own text never matches
            // the LIKE pattern.
            const string countSql = "SELECT count(*) FROM pg_prepared_statements WHERE statement LIKE '%t_sql_' || 'prepared_marker%'";
            using (var connection = TestServer.Open())
            using (var command = new PgSqlCommand("SELECT :a * 2 AS t_sql_prepared_marker", connection))
            {
                command.Parameters.AddWithValue("a", 5);
                command.Prepare();
                Assert.True(command.IsPrepared);
                // Prepare creates exactly one server-side prepared statement.
                Assert.Equal(1L, TestServer.Scalar(connection, countSql));
                Assert.Equal(10, command.ExecuteScalar());
                command.Parameters["a"].Value = 21;
                // The prepared statement is reused with the new parameter value: 5 * 2 = 10, then
                // 21 * 2 = 42.
                Assert.Equal(42, command.ExecuteScalar());
                Assert.True(command.IsPrepared);

                command.Unprepare();
                Assert.False(command.IsPrepared);
                // Unprepare removes the server statement. The later execution runs without
                // creating a new one.
                Assert.Equal(0L, TestServer.Scalar(connection, countSql));
                Assert.Equal(42, command.ExecuteScalar());
                Assert.Equal(0L, TestServer.Scalar(connection, countSql));
            }
        }

        [Theory]
        [InlineData("SELECT * FROM t_sql.missing", false, true, "42P01")]
        [InlineData("SELECT * FROM t_sql.missing", true, true, "42P01")]
        [InlineData("SELECT 10 / (3 - x) FROM generate_series(1, 5) x", false, false, "22012")]
        [InlineData("SELECT 10 / (3 - x) FROM generate_series(1, 5) x", false, true, "22012")]
        [InlineData("SELECT 10 / (3 - x) FROM generate_series(1, 5) x", true, true, "22012")]
        [InlineData("SELECT 1; SELEC 2", false, true, "42601")]
        public void ServerErrorLeavesConnectionUsable(string sql, bool unprepared, bool fetchAll, string sqlState)
        {
            using (var connection = TestServer.Open())
            {
                using (var command = Command(connection, sql, unprepared))
                {
                    command.FetchAll = fetchAll;
                    // FetchSize 1 fetches rows in single-row batches, so the division error can
                    // come after rows 1 and 2 have been read.
                    command.FetchSize = 1;
                    var error = Assert.Throws<PgSqlException>(() =>
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                            }
                        }
                    });
                    // ErrorCode carries the server's SQLSTATE.
                    Assert.Equal(sqlState, error.ErrorCode);
                }
                // Two further queries on the same connection must return their own values, so
                // nothing from the failed command is left over.
                Assert.Equal(1, TestServer.Scalar(connection, "SELECT 1"));
                Assert.Equal(2, TestServer.Scalar(connection, "SELECT 2"));
            }
        }
    }
}
