/*
 * Tests the column metadata that readers report with KeyInfo, and the commands that
 * PgSqlCommandBuilder derives from it. CreateTables rebuilds four tables in schema t_adp with
 * fixed rows, so each test that touches the database starts from the same data. SchemaOf fetches a
 * schema table without reading rows, and Describe flattens one schema row into a string for
 * comparison. The tests cover base table and column resolution through joins, aliases, quoted
 * names and limits. They also check that Update writes exactly the edited rows and honours
 * KeyFields and RefreshMode, and that it reports concurrency conflicts.
 */
namespace Devart.Tests
{
    using System;
    using System.Data;
    using Devart.Common;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// The xUnit collection runs its tests one after another, which matters because every test here
    /// drops and recreates the same tables.
    /// </summary>
    [Collection("t_adp")]
    public class CommandBuilderTests
    {
        private static void CreateTables(PgSqlConnection connection)
        {
            // Dropping tags and goods in one statement lets PostgreSQL remove goods even though
            // tags references it.
            TestServer.Scalar(connection, "DROP TABLE IF EXISTS t_adp.tags, t_adp.goods, t_adp.\"Odd Table\", t_adp.nokey");
            // The goods columns cover the cases the schema tests check: a serial primary key, a
            // unique nullable code, a NOT NULL name with a default, and a plain nullable note.
            TestServer.Scalar(connection, "CREATE TABLE t_adp.goods (id serial PRIMARY KEY, code varchar(10) UNIQUE, name varchar(20) NOT NULL DEFAULT 'none', note text)");
            // serial numbers these rows 1, 2 and 3 in insert order. The tags rows and the refresh
            // test rely on that, and the next new row gets 4.
            TestServer.Scalar(connection, "INSERT INTO t_adp.goods (code, name, note) VALUES ('a', 'apple', NULL), ('b', 'bread', 'x'), ('c', 'cheese', NULL)");
            TestServer.Scalar(connection, "CREATE TABLE t_adp.tags (item_id int REFERENCES t_adp.goods, label text)");
            TestServer.Scalar(connection, "INSERT INTO t_adp.tags VALUES (1, 'red'), (2, 'fresh'), (3, 'old')");
            // The table name contains a space, and the second column's name contains an embedded
            // double quote (Value"Q), so every generated command must quote both.
            TestServer.Scalar(connection, "CREATE TABLE t_adp.\"Odd Table\" (\"Key Col\" int PRIMARY KEY, \"Value\"\"Q\" text)");
            TestServer.Scalar(connection, "INSERT INTO t_adp.\"Odd Table\" VALUES (1, 'one'), (2, 'two'), (3, 'three')");
            // nokey has no primary or unique key, so the builder cannot locate its rows without
            // KeyFields.
            TestServer.Scalar(connection, "CREATE TABLE t_adp.nokey (k int, v text)");
            TestServer.Scalar(connection, "INSERT INTO t_adp.nokey VALUES (1, 'one'), (2, 'two')");
        }

        private static DataTable SchemaOf(PgSqlConnection connection, string sql)
        {
            // KeyInfo asks for base table, key and default metadata. SchemaOnly returns only the
            // column description, with no rows.
            using (var command = new PgSqlCommand(sql, connection))
            using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo | CommandBehavior.SchemaOnly))
            {
                return reader.GetSchemaTable();
            }
        }

        private static string Describe(DataRow row)
        {
            // Joins the fields in a fixed order with a bar. A DBNull field, such as a missing
            // default, becomes an empty string, which is why most expected strings end with a bar.
            return string.Join("|", row["ColumnName"], row["BaseSchemaName"], row["BaseTableName"], row["BaseColumnName"],
                row["IsKey"], row["IsUnique"], row["AllowDBNull"], row["DefaultValue"]);
        }

        [Theory]
        [InlineData("Protocol=3")]
        [InlineData("Protocol=2")]
        public void KeyInfoSchemaTableDescribesEachColumn(string protocol)
        {
            using (var connection = TestServer.Open(protocol))
            {
                CreateTables(connection);
                DataTable schema = SchemaOf(connection, "SELECT id, code, name, note FROM t_adp.goods");
                Assert.Equal(4, schema.Rows.Count);
                // The primary key reports IsKey but not IsUnique. The UNIQUE code column reports
                // IsUnique and still allows nulls.
                Assert.Equal("id|t_adp|goods|id|True|False|False|", Describe(schema.Rows[0]));
                Assert.Equal("code|t_adp|goods|code|False|True|True|", Describe(schema.Rows[1]));
                // The default comes back in the server's own text form, with its cast.
                Assert.Equal("name|t_adp|goods|name|False|False|False|'none'::character varying", Describe(schema.Rows[2]));
                Assert.Equal("note|t_adp|goods|note|False|False|True|", Describe(schema.Rows[3]));
                // A VALUES list has no base table but still yields one schema row per column: two
                // here.
                Assert.Equal(2, SchemaOf(connection, "VALUES (1, 'a')").Rows.Count);

                // A failed catalog query (here in an aborted transaction) leaves the field metadata.
                using (connection.BeginTransaction())
                using (var command = new PgSqlCommand("SELECT id, code FROM t_adp.goods", connection))
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    // Division by zero fails, and that leaves the open transaction aborted. The
                    // reader's schema table must still list both selected fields even so.
                    Assert.Throws<PgSqlException>(() => TestServer.Scalar(connection, "SELECT 1/0"));
                    Assert.Equal(2, reader.GetSchemaTable().Rows.Count);
                }
            }
        }

        [Fact]
        public void SelectWithJoinsAliasesAndLimitGivesTablesAndColumns()
        {
            using (var connection = TestServer.Open())
            {
                CreateTables(connection);
                // Table aliases, an AS column alias, and trailing WHERE, ORDER BY, LIMIT and
                // OFFSET clauses must not stop each column from being traced to its base table and
                // column.
                DataTable schema = SchemaOf(connection,
                    "SELECT g.id, g.name AS title, t.label FROM t_adp.goods g JOIN t_adp.tags AS t ON t.item_id = g.id " +
                    "WHERE g.id > 0 AND t.label <> 'x' ORDER BY g.id DESC LIMIT 2 OFFSET 1");
                Assert.Equal(3, schema.Rows.Count);
                Assert.Equal("id|t_adp|goods|id|True|False|False|", Describe(schema.Rows[0]));
                // title is an alias, but its base column is still name, so its key, null and
                // default data match the name column.
                Assert.Equal("title|t_adp|goods|name|False|False|False|'none'::character varying", Describe(schema.Rows[1]));
                Assert.Equal("label|t_adp|tags|label|False|False|True|", Describe(schema.Rows[2]));
                // IsAliased is true only for the column renamed with AS.
                Assert.Equal(new object[] { false, true, false }, new[] { schema.Rows[0]["IsAliased"], schema.Rows[1]["IsAliased"], schema.Rows[2]["IsAliased"] });

                // A data read with KeyInfo must keep the LIMIT and OFFSET window. Ordered ids 1,
                // 2, 3 with OFFSET 1 start at 2.
                using (var command = new PgSqlCommand("SELECT g.id FROM t_adp.goods g ORDER BY g.id LIMIT 2 OFFSET 1", connection))
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    Assert.Equal("goods", reader.GetSchemaTable().Rows[0]["BaseTableName"]);
                    Assert.True(reader.Read());
                    Assert.Equal(2, reader.GetInt32(0));
                }
            }
        }

        [Theory]
        [InlineData("SELECT * FROM t_adp.\"Odd Table\" o WHERE o.\"Key Col\" > 1 ORDER BY 1 LIMIT 1;", "Odd Table.Key Col True,Odd Table.Value\"Q False")]
        [InlineData("SELECT t.label, g.* FROM t_adp.tags t, t_adp.goods g WHERE t.item_id = g.id ORDER BY 1 OFFSET 1 LIMIT ALL",
            "tags.label False,goods.id True,goods.code False,goods.name False,goods.note False")]
        [InlineData("SELECT code AS c, count(*) AS n FROM t_adp.goods GROUP BY code HAVING count(*) > 0 ORDER BY code LIMIT 5 OFFSET 0",
            "goods.code False,. False")]
        [InlineData("SELECT x.id FROM (SELECT id FROM t_adp.goods) x LEFT JOIN t_adp.tags ON tags.item_id = x.id LIMIT 3", ". False")]
        public void SelectParserFindsBaseTablesAndColumns(string sql, string expected)
        {
            using (var connection = TestServer.Open())
            {
                CreateTables(connection);
                DataTable schema = SchemaOf(connection, sql);
                var found = new System.Collections.Generic.List<string>();
                foreach (DataRow row in schema.Rows)
                {
                    // For a column with no base table, DBNull in both fields becomes an empty
                    // string, giving ". False".
                    found.Add(row["BaseTableName"] + "." + row["BaseColumnName"] + " " + row["IsKey"]);
                }
                Assert.Equal(expected, string.Join(",", found));
            }
        }

        [Theory]
        [InlineData("Protocol=3")]
        [InlineData("Protocol=2")]
        public void GeneratedCommandsChangeExactlyTheEditedRowsWithQuotedNames(string protocol)
        {
            using (var connection = TestServer.Open(protocol))
            {
                CreateTables(connection);
                var adapter = new PgSqlDataAdapter("SELECT \"Key Col\", \"Value\"\"Q\" FROM t_adp.\"Odd Table\" ORDER BY 1", connection);
                var builder = new PgSqlCommandBuilder(adapter);
                var table = new DataTable();
                // Fill loads rows 1, 2 and 3. Then one row is edited, one deleted and one added,
                // so Update reports three affected rows.
                adapter.Fill(table);
                // The DataTable column is named with the unquoted text, embedded quote included.
                table.Rows[1]["Value\"Q"] = "TWO";
                table.Rows[2].Delete();
                table.Rows.Add(4, "four");
                Assert.Equal(3, adapter.Update(table));
                // The table name has a space in it, so the generated update can only name it in
                // double quotes.
                Assert.Contains("\"Odd Table\"", builder.GetUpdateCommand().CommandText);
                // Row 3 is deleted, row 2 keeps its new value and row 4 is inserted, which gives
                // the ordered string 1=one,2=TWO,4=four.
                Assert.Equal("1=one,2=TWO,4=four",
                    TestServer.Scalar(connection, "SELECT string_agg(\"Key Col\" || '=' || \"Value\"\"Q\", ',' ORDER BY 1) FROM t_adp.\"Odd Table\""));
            }
        }

        [Fact]
        public void KeyFieldsLocateRowsOfATableWithoutKey()
        {
            using (var connection = TestServer.Open())
            {
                CreateTables(connection);
                var adapter = new PgSqlDataAdapter("SELECT k, v FROM t_adp.nokey ORDER BY k", connection);
                // k is not a declared key, so KeyFields tells the builder to locate rows by k in
                // its update and delete commands.
                var builder = new PgSqlCommandBuilder(adapter) { KeyFields = "k" };
                var table = new DataTable();
                adapter.Fill(table);
                table.Rows[0]["v"] = "uno";
                table.Rows[1].Delete();
                // One update plus one delete gives 2, which leaves only row 1, renamed to uno.
                Assert.Equal(2, adapter.Update(table));
                Assert.Equal("1=uno", TestServer.Scalar(connection, "SELECT string_agg(k || '=' || v, ',') FROM t_adp.nokey"));
            }
        }

        [Fact]
        public void RefreshModeBringsBackSerialAndDefault()
        {
            using (var connection = TestServer.Open())
            {
                CreateTables(connection);
                var adapter = new PgSqlDataAdapter("SELECT id, code, name, note FROM t_adp.goods ORDER BY id", connection);
                // With AfterInsert, the builder reads the inserted row back, so values the server
                // filled in reach the DataRow even though they were never set.
                var builder = new PgSqlCommandBuilder(adapter) { RefreshMode = RefreshRowMode.AfterInsert | RefreshRowMode.AfterUpdate };
                var table = new DataTable();
                adapter.Fill(table);
                DataRow row = table.NewRow();
                row["code"] = "d";
                row["note"] = "new";
                table.Rows.Add(row);
                adapter.Update(table);

                // serial continues after rows 1 to 3, so the new row gets id 4. name takes its
                // column default, 'none'.
                Assert.Equal(4, row["id"]);
                Assert.Equal("none", row["name"]);
                // The refreshed row is accepted, so it no longer counts as a pending change.
                Assert.Equal(DataRowState.Unchanged, row.RowState);
                Assert.Equal("none", TestServer.Scalar(connection, "SELECT name FROM t_adp.goods WHERE id = 4"));
            }
        }

        [Fact]
        public void ConcurrencyConflictIsReported()
        {
            using (var connection = TestServer.Open())
            {
                CreateTables(connection);
                var adapter = new PgSqlDataAdapter("SELECT id, code, name, note FROM t_adp.goods ORDER BY id", connection);
                var builder = new PgSqlCommandBuilder(adapter);
                var table = new DataTable();
                adapter.Fill(table);
                // This changes note on row 2 directly, after Fill, so the adapter's copy of row 2
                // is stale.
                TestServer.Scalar(connection, "UPDATE t_adp.goods SET note = 'changed' WHERE id = 2");
                table.Rows[0]["name"] = "mine";
                table.Rows[1]["name"] = "mine";
                // The generated update for row 2 no longer matches the server's row, so Update
                // raises DBConcurrencyException. The check below confirms that row 2's name stayed
                // bread.
                Assert.Throws<DBConcurrencyException>(() => adapter.Update(table));
                Assert.Equal("bread", TestServer.Scalar(connection, "SELECT name FROM t_adp.goods WHERE id = 2"));
            }
        }

        [Fact]
        public void QuoteIdentifierQuotesEachPart()
        {
            // No connection is needed. With Quoted set, each dot-separated part is quoted on its
            // own.
            var builder = new PgSqlCommandBuilder { Quoted = true };
            // A part that is already quoted is kept as it is, and only the bare part gets quotes.
            Assert.Equal("\"s\".\"t\"", builder.QuoteIdentifier("\"s\".t"));
            // An embedded double quote is doubled inside the quotes.
            Assert.Equal("\"a\"\"b\"", builder.QuoteIdentifier("a\"b"));
            // A trailing part made of a single double quote becomes four quote characters: the
            // doubled quote inside its own pair.
            Assert.Equal("\"s\".\"\"\"\"", builder.QuoteIdentifier("s.\""));
            // An empty part after the dot becomes an empty quoted name.
            Assert.Equal("\"s\".\"\"", builder.QuoteIdentifier("s."));
            // UnquoteIdentifier reverses the doubling and strips the outer quotes.
            Assert.Equal("a\"b", builder.UnquoteIdentifier("\"a\"\"b\""));
        }
    }
}
