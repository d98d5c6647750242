/*
 * Checks that the PostgreSQL provider works when it is reached only through the ADO.NET base
 * classes. The first test registers the factory and builds everything else from it: the
 * connection, commands, parameters, data adapter and command builder. It then runs DDL, an insert,
 * a fill-and-update and a check query in a throwaway schema, and drops that schema in a finally
 * block. The second test checks the column layout of the data source enumerator's table and that
 * the table holds a single server row.
 */
namespace Devart.Tests
{
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using Devart.Data.PostgreSql;
    using Xunit;

    public class ProviderFactoryTests
    {
        [Fact]
        public void RegisteredFactoryRunsQueriesAndUpdatesThroughBaseClasses()
        {
            // Registering under the invariant name lets GetFactory hand back the singleton, and
            // the next assertion requires the very same instance.
            DbProviderFactories.RegisterFactory("Devart.Data.PostgreSql", PgSqlProviderFactory.Instance);
            DbProviderFactory factory = DbProviderFactories.GetFactory("Devart.Data.PostgreSql");
            Assert.Same(PgSqlProviderFactory.Instance, factory);

            DbConnectionStringBuilder builder = factory.CreateConnectionStringBuilder();
            builder.ConnectionString = TestServer.ConnectionString;
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = builder.ConnectionString;
                connection.Open();
                // The open connection must lead back to the very same factory instance, not merely
                // to one of the same type.
                Assert.Same(factory, DbProviderFactories.GetFactory(connection));

                DbCommand command = factory.CreateCommand();
                command.Connection = connection;
                // Dropping with CASCADE first clears a schema left behind by an earlier run that
                // never reached the finally block.
                foreach (string sql in new[] { "DROP SCHEMA IF EXISTS t_factory CASCADE", "CREATE SCHEMA t_factory",
                    "CREATE TABLE t_factory.items (id int PRIMARY KEY, \"Name\" text)" })
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
                try
                {
                    // The parameters are written with a colon in the SQL but named without one,
                    // and they are bound by name; ExecuteNonQuery must report exactly one inserted
                    // row.
                    command.CommandText = "INSERT INTO t_factory.items VALUES (:id, :name)";
                    DbParameter id = factory.CreateParameter();
                    id.ParameterName = "id";
                    id.Value = 1;
                    DbParameter name = factory.CreateParameter();
                    name.ParameterName = "name";
                    name.Value = "one";
                    command.Parameters.Add(id);
                    command.Parameters.Add(name);
                    Assert.Equal(1, command.ExecuteNonQuery());

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = factory.CreateCommand();
                    adapter.SelectCommand.Connection = connection;
                    adapter.SelectCommand.CommandText = "SELECT * FROM t_factory.items";
                    // The command builder derives its INSERT and UPDATE from the adapter's
                    // SelectCommand; the mixed-case "Name" column is why QuoteIdentifier must
                    // return double quotes.
                    DbCommandBuilder commandBuilder = factory.CreateCommandBuilder();
                    commandBuilder.DataAdapter = adapter;
                    Assert.Equal("\"Name\"", commandBuilder.QuoteIdentifier("Name"));
                    var table = new DataTable();
                    adapter.Fill(table);
                    Assert.Equal("one", table.Rows[0]["Name"]);
                    table.Rows[0]["Name"] = "changed";
                    table.Rows.Add(2, "two");
                    // Update sends one UPDATE for the changed row and one INSERT for the added
                    // row, so it reports 2.
                    Assert.Equal(2, adapter.Update(table));

                    command.Parameters.Clear();
                    // Aggregating in id order makes the expected text fixed: row 1 now reads
                    // "changed" and row 2 reads "two".
                    command.CommandText = "SELECT string_agg(id || '=' || \"Name\", ',' ORDER BY id) FROM t_factory.items";
                    Assert.Equal("1=changed,2=two", command.ExecuteScalar());
                }
                finally
                {
                    // Clearing keeps any parameters left over from a failed insert off the DROP
                    // statement.
                    command.Parameters.Clear();
                    command.CommandText = "DROP SCHEMA t_factory CASCADE";
                    command.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void DataSourceEnumeratorListsLocalServer()
        {
            DbDataSourceEnumerator enumerator = PgSqlProviderFactory.Instance.CreateDataSourceEnumerator();
            // The enumerator is created through the factory, but the rows are read from the static
            // Instance; the type check links the two.
            DataTable sources = PgSqlDataSourceEnumerator.Instance.GetDataSources();
            Assert.IsType<PgSqlDataSourceEnumerator>(enumerator);
            Assert.Equal(new[] { "ServerName", "InstanceName", "IsClustered", "Version", "FactoryName" },
                new[] { sources.Columns[0].ColumnName, sources.Columns[1].ColumnName, sources.Columns[2].ColumnName,
                    sources.Columns[3].ColumnName, sources.Columns[4].ColumnName });
            // Exactly one row is expected, and it must name the loopback address and the
            // provider's invariant name.
            DataRow server = Assert.Single(sources.Rows.Cast<DataRow>());
            Assert.Equal("127.0.0.1", server["ServerName"]);
            Assert.Equal("Devart.Data.PostgreSql", server["FactoryName"]);
        }
    }
}
