/*
 * Tests PgSqlDataAdapter against tables in the t_adp schema. It covers filling DataSets and
 * DataTables from one or more result sets, key and nullability metadata, paging, and writing
 * changes back through hand-written or builder-generated commands, batched or not. It also covers
 * the RowUpdating and RowUpdated events, copying OIDs back after inserts, and splitting
 * composite-type columns into sub-columns. Most tests start from OpenWithItems and check the
 * server afterwards through Names. The xUnit collection t_adp keeps this class from running in
 * parallel with other classes in that collection.
 */
namespace Devart.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Devart.Data.PostgreSql;
    using Xunit;

    [Collection("t_adp")]
    public class DataAdapterTests
    {
        /// <summary>
        /// Drops and recreates the table on every call, so each test starts from ids 1 to 5 named
        /// n1 to n5 whatever earlier tests changed. The extra fragment goes to TestServer.Open,
        /// which lets a test choose the protocol. The caller must dispose the returned open
        /// connection.
        /// </summary>
        private static PgSqlConnection OpenWithItems(string extra = null)
        {
            var connection = TestServer.Open(extra);
            TestServer.Scalar(connection, "DROP TABLE IF EXISTS t_adp.items");
            TestServer.Scalar(connection, "CREATE TABLE t_adp.items (id int PRIMARY KEY, name varchar(20) NOT NULL)");
            TestServer.Scalar(connection, "INSERT INTO t_adp.items SELECT g, 'n' || g FROM generate_series(1, 5) g");
            return connection;
        }

        private static string Names(PgSqlConnection connection)
        {
            // Returns the table as one string such as 1=n1,2=n2,...; the ORDER BY inside
            // string_agg keeps the order fixed so the result can be compared with a literal.
            return (string)TestServer.Scalar(connection, "SELECT string_agg(id || '=' || name, ',' ORDER BY id) FROM t_adp.items");
        }

        [Fact]
        public void FillFillsTablesAndFillSchemaGivesTheKey()
        {
            using (var connection = OpenWithItems())
            {
                // Two statements in one command give two result sets, and Fill maps them to two
                // tables.
                var adapter = new PgSqlDataAdapter("SELECT id, name FROM t_adp.items ORDER BY id; SELECT count(*) AS n FROM t_adp.items", connection);
                var dataSet = new DataSet();
                // The expected 5 counts only the rows of the first result, not the single count
                // row of the second. count(*) is bigint, hence the 5L below.
                Assert.Equal(5, adapter.Fill(dataSet));
                Assert.Equal(2, dataSet.Tables.Count);
                Assert.Equal("n3", dataSet.Tables[0].Rows[2]["name"]);
                Assert.Equal(5L, dataSet.Tables[1].Rows[0]["n"]);

                var table = new DataTable();
                adapter.SelectCommand.CommandText = "SELECT id, name FROM t_adp.items WHERE id > 3 ORDER BY id";
                // With id > 3 the fresh table gets ids 4 and 5. The column type check shows that
                // the int column arrives as Int32.
                Assert.Equal(2, adapter.Fill(table));
                Assert.Equal(typeof(int), table.Columns["id"].DataType);
                Assert.Equal(4, table.Rows[0]["id"]);

                var schema = new DataTable();
                adapter.SelectCommand.CommandText = "SELECT id, name FROM t_adp.items";
                // FillSchema with SchemaType.Source reads only metadata, so the primary key on id
                // and the NOT NULL on name come from the server.
                adapter.FillSchema(schema, SchemaType.Source);
                Assert.Equal(new[] { "id" }, Array.ConvertAll(schema.PrimaryKey, c => c.ColumnName));
                Assert.False(schema.Columns["name"].AllowDBNull);

                var keyed = new DataTable();
                // AddWithKey makes Fill add the primary key as well. Without a key, Rows.Find
                // would throw.
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                adapter.Fill(keyed);
                Assert.Equal("id", keyed.PrimaryKey[0].ColumnName);
                Assert.Equal("n2", keyed.Rows.Find(2)["name"]);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FillPageReturnsTheAskedPage(bool open)
        {
            using (var connection = OpenWithItems())
            {
                // Closing first checks that FillPage opens and closes the connection itself and
                // puts back its original state, even when the query fails.
                if (!open)
                {
                    connection.Close();
                }
                var adapter = new PgSqlDataAdapter("SELECT id, name FROM t_adp.items ORDER BY id", connection);
                var table = new DataTable();
                // The start record 1 is zero-based and the size is 2, so ids 2 and 3 of the
                // ordered rows come back.
                Assert.Equal(2, adapter.FillPage(table, 1, 2));
                Assert.Equal(new object[] { 2, 3 }, new[] { table.Rows[0]["id"], table.Rows[1]["id"] });
                Assert.Equal(open ? ConnectionState.Open : ConnectionState.Closed, connection.State);
                adapter.SelectCommand.CommandText = "SELECT no_such_column FROM t_adp.items";
                Assert.Throws<PgSqlException>(() => adapter.FillPage(table, 0, 1));
                Assert.Equal(open ? ConnectionState.Open : ConnectionState.Closed, connection.State);
            }
        }

        [Theory]
        [InlineData("", 1)]
        [InlineData("", 3)]
        [InlineData("Protocol=2", 3)]
        public void UpdateWithHandWrittenCommandsReachesTheServer(string extra, int batchSize)
        {
            using (var connection = OpenWithItems(extra))
            {
                var adapter = new PgSqlDataAdapter("SELECT id, name FROM t_adp.items ORDER BY id", connection);
                adapter.InsertCommand = new PgSqlCommand("INSERT INTO t_adp.items (id, name) VALUES (:id, :name)", connection);
                adapter.InsertCommand.Parameters.Add("id", PgSqlType.Int, 0, "id");
                adapter.InsertCommand.Parameters.Add("name", PgSqlType.VarChar, 20, "name");
                adapter.UpdateCommand = new PgSqlCommand("UPDATE t_adp.items SET name = :name WHERE id = :id", connection);
                adapter.UpdateCommand.Parameters.Add("name", PgSqlType.VarChar, 20, "name");
                // Update and Delete match on the Original id. A deleted row has no Current
                // version, and an edited key must still find the stored row.
                adapter.UpdateCommand.Parameters.Add("id", PgSqlType.Int, 0, "id").SourceVersion = DataRowVersion.Original;
                adapter.DeleteCommand = new PgSqlCommand("DELETE FROM t_adp.items WHERE id = :id", connection);
                adapter.DeleteCommand.Parameters.Add("id", PgSqlType.Int, 0, "id").SourceVersion = DataRowVersion.Original;
                foreach (PgSqlCommand command in new[] { adapter.InsertCommand, adapter.UpdateCommand, adapter.DeleteCommand })
                {
                    // ADO.NET batching allows only None or OutputParameters here, so another
                    // setting would fail once UpdateBatchSize is above 1.
                    command.UpdatedRowSource = UpdateRowSource.None;
                }
                adapter.UpdateBatchSize = batchSize;

                var affected = new List<int>();
                adapter.RowUpdated += (sender, e) => affected.Add(e.RecordsAffected);

                // Three edits, one delete (id 5) and one insert (id 6) make five changed rows.
                var table = new DataTable();
                adapter.Fill(table);
                table.Rows[0]["name"] = "first";
                table.Rows[1]["name"] = "second";
                table.Rows[2]["name"] = "third";
                table.Rows[4].Delete();
                table.Rows.Add(6, "six");

                Assert.Equal(5, adapter.Update(table));
                Assert.Equal("1=first,2=second,3=third,4=n4,6=six", Names(connection));
                Assert.Equal(DataRowState.Unchanged, table.Rows[0].RowState);
                Assert.Equal(5, affected.Sum());
                // With a batch size of 1, RowUpdated fires once per row. With 3, the five rows go
                // in batches of 3 and 2, which gives two events whose counts still add up to 5.
                Assert.Equal(batchSize == 1 ? 5 : 2, affected.Count);
            }
        }

        [Fact]
        public void RowUpdatingCanSkipARowAndRowUpdatedSeesTheCommand()
        {
            using (var connection = OpenWithItems())
            {
                var adapter = new PgSqlDataAdapter("SELECT id, name FROM t_adp.items ORDER BY id", connection);
                // The builder generates the insert, update and delete commands from the select.
                var builder = new PgSqlCommandBuilder(adapter);
                var seen = new List<string>();
                adapter.RowUpdating += (sender, e) =>
                {
                    Assert.IsType<PgSqlRowUpdatingEventArgs>(e);
                    // Skipping row 2 stops its command from running. RowUpdated is not raised for
                    // it and the row is not accepted, so it stays Modified and the server keeps
                    // n2.
                    if ((int)e.Row["id"] == 2)
                    {
                        e.Status = UpdateStatus.SkipCurrentRow;
                    }
                };
                adapter.RowUpdated += (sender, e) =>
                {
                    Assert.NotNull(e.Command);
                    seen.Add(e.Row["id"] + " " + e.StatementType + " " + e.RecordsAffected);
                };

                var table = new DataTable();
                adapter.Fill(table);
                table.Rows[0]["name"] = "a";
                table.Rows[1]["name"] = "b";
                Assert.Equal(1, adapter.Update(table));
                Assert.Equal(new[] { "1 Update 1" }, seen);
                Assert.Equal("1=a,2=n2,3=n3,4=n4,5=n5", Names(connection));
                Assert.Equal(DataRowState.Modified, table.Rows[1].RowState);
            }
        }

        [Fact]
        public void OidColumnGetsTheInsertOid()
        {
            using (var connection = TestServer.Open())
            {
                TestServer.Scalar(connection, "DROP TABLE IF EXISTS t_adp.with_oid");
                // WITH OIDS gives each row a system oid, which the select lists explicitly as its
                // first column.
                TestServer.Scalar(connection, "CREATE TABLE t_adp.with_oid (id int PRIMARY KEY, name text) WITH OIDS");
                TestServer.Scalar(connection, "INSERT INTO t_adp.with_oid VALUES (1, 'a')");
                var adapter = new PgSqlDataAdapter("SELECT oid, id, name FROM t_adp.with_oid", connection);
                adapter.InsertCommand = new PgSqlCommand("INSERT INTO t_adp.with_oid (id, name) VALUES (:id, :name)", connection);
                adapter.InsertCommand.Parameters.Add("id", PgSqlType.Int, 0, "id");
                adapter.InsertCommand.Parameters.Add("name", PgSqlType.Text, 0, "name");
                adapter.InsertCommand.UpdatedRowSource = UpdateRowSource.None;
                adapter.UpdateCommand = new PgSqlCommand("UPDATE t_adp.with_oid SET name = :name WHERE id = :id", connection);
                adapter.UpdateCommand.Parameters.Add("name", PgSqlType.Text, 0, "name");
                adapter.UpdateCommand.Parameters.Add("id", PgSqlType.Int, 0, "id");
                adapter.UpdateCommand.UpdatedRowSource = UpdateRowSource.None;
                // The twin repeats id 2 and breaks the primary key. ContinueUpdateOnError lets
                // Update carry on, so only the edit of row 0 and the first insert count toward the
                // 2.
                adapter.ContinueUpdateOnError = true;
                var dataSet = new DataSet();
                adapter.Fill(dataSet, "with_oid");
                DataTable table = dataSet.Tables["with_oid"];
                object firstOid = table.Rows[0]["oid"];
                table.Rows[0]["name"] = "z";
                DataRow row = table.Rows.Add(DBNull.Value, 2, "b");
                DataRow twin = table.Rows.Add(DBNull.Value, 2, "twin");
                Assert.Equal(2, adapter.Update(table));

                object serverOid = TestServer.Scalar(connection, "SELECT oid FROM t_adp.with_oid WHERE id = 2");
                // UpdatedRowSource is None, yet the new row's oid is expected to match the one the
                // server assigned. The edited row keeps its old oid and the failed twin stays
                // Added.
                Assert.Equal(Convert.ToInt64(serverOid), Convert.ToInt64(row["oid"]));
                Assert.Equal(DataRowState.Unchanged, row.RowState);
                Assert.Equal(firstOid, table.Rows[0]["oid"]);
                Assert.Equal(DataRowState.Added, twin.RowState);
            }
        }

        [Fact]
        public void CompositeColumnIsFilledWithItsSubColumns()
        {
            using (var connection = TestServer.Open())
            {
                TestServer.Scalar(connection, "DROP TABLE IF EXISTS t_adp.people");
                TestServer.Scalar(connection, "DROP TYPE IF EXISTS t_adp.address");
                TestServer.Scalar(connection, "CREATE TYPE t_adp.address AS (city text, zip int)");
                TestServer.Scalar(connection, "CREATE TABLE t_adp.people (id int, home t_adp.address, work t_adp.address)");
                // Row 1 has both addresses. Row 2 has a NULL home, which must arrive as DBNull in
                // each of its sub-columns.
                TestServer.Scalar(connection, "INSERT INTO t_adp.people VALUES (1, ROW('Oslo', 150), ROW('Bergen', 5003)), (2, NULL, ROW('Rome', 100))");
                var adapter = new PgSqlDataAdapter("SELECT id, home, work FROM t_adp.people ORDER BY id", connection);
                var dataSet = new DataSet();
                Assert.Equal(2, adapter.Fill(dataSet));
                DataTable table = dataSet.Tables[0];
                // Each composite column is expected to be split into columns named column.field,
                // such as home.city and home.zip, and the rows are left Unchanged after Fill.
                Assert.Equal(DataRowState.Unchanged, table.Rows[0].RowState);
                Assert.Equal("Oslo", table.Rows[0]["home.city"]);
                Assert.Equal(150, table.Rows[0]["home.zip"]);
                Assert.Equal("Bergen", table.Rows[0]["work.city"]);
                Assert.Equal(DBNull.Value, table.Rows[1]["home.city"]);
                Assert.Equal(100, table.Rows[1]["work.zip"]);
            }
        }
    }
}
