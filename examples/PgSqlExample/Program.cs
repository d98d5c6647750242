// Opens a connection from the connection string given on the command line, creates the table example_items,
// inserts rows with parameters, reads them back with a reader, changes one row through a PgSqlDataAdapter with a
// PgSqlCommandBuilder, prints what it read and drops the table.
namespace PgSqlExample
{
    using System;
    using System.Data;
    using Devart.Data.PostgreSql;

    /// <summary>
    /// The data provider example.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example.
        /// </summary>
        /// <param name="args">The connection string.</param>
        public static void Main(string[] args)
        {
            using (PgSqlConnection connection = new PgSqlConnection(args[0]))
            {
                connection.Open();
                Console.WriteLine("Server version: {0}", connection.ServerVersion);

                PgSqlCommand command = new PgSqlCommand(
                    "CREATE TABLE example_items (id int PRIMARY KEY, name text, price numeric(10,2))", connection);
                command.ExecuteNonQuery();
                try
                {
                    command.CommandText = "INSERT INTO example_items (id, name, price) VALUES (:id, :name, :price)";
                    string[] names = { "apple", "bread", "cheese" };
                    decimal[] prices = { 0.5m, 2.25m, 7.9m };
                    for (int i = 0; i < names.Length; i++)
                    {
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("id", i + 1);
                        command.Parameters.AddWithValue("name", names[i]);
                        command.Parameters.AddWithValue("price", prices[i]);
                        command.ExecuteNonQuery();
                    }
                    command.Parameters.Clear();
                    Print(connection, "Inserted rows:");

                    PgSqlDataAdapter adapter = new PgSqlDataAdapter("SELECT id, name, price FROM example_items", connection);
                    PgSqlCommandBuilder builder = new PgSqlCommandBuilder(adapter);
                    DataTable table = new DataTable();
                    adapter.Fill(table);
                    table.Rows[1]["price"] = 2.75m;
                    adapter.Update(table);
                    Print(connection, "After the update through the data adapter:");
                }
                finally
                {
                    command.CommandText = "DROP TABLE example_items";
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void Print(PgSqlConnection connection, string title)
        {
            Console.WriteLine(title);
            PgSqlCommand command = new PgSqlCommand("SELECT id, name, price FROM example_items ORDER BY id", connection);
            using (PgSqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    Console.WriteLine("  {0} {1} {2}", reader.GetInt32(0), reader.GetString(1), reader.GetDecimal(2));
                }
            }
        }
    }
}
