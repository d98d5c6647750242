/*
 * Checks that the GetSchema collections of PgSqlConnection report what the server catalogs hold.
 * The MetaSchema fixture builds schema t_meta once for the class, with tables, inheritance, a view
 * with a rule, sequences, overloaded functions, aggregates, a trigger function, a composite type,
 * a domain, a cast, an operator, an operator class and a role. It drops them again in Dispose.
 * Each test opens its own connection, asks for a collection with restriction arrays whose
 * positions select schema, object or other filters, and compares columns of the returned rows.
 * Column, Row and Schema are the helpers that read those rows.
 */
namespace Devart.Tests
{
    using System;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>Job P15: GetSchema collections over objects made in schema t_meta.</summary>
    public class MetaDataTests : IClassFixture<MetaDataTests.MetaSchema>
    {
        public sealed class MetaSchema : IDisposable
        {
            /// <summary>
            /// The statements run in order, and later ones rely on earlier ones: meta_sum2 uses
            /// meta_acc, the cast uses pair_to_text, pair_to_text uses meta_pair, and the GRANT
            /// needs the role. The first two DROPs clear objects left by an earlier run, so the
            /// CREATEs do not fail on existing names.
            /// </summary>
            private static readonly string[] Setup =
            {
                "DROP SCHEMA IF EXISTS t_meta CASCADE",
                "DROP ROLE IF EXISTS t_meta_group",
                "CREATE SCHEMA t_meta",
                "CREATE TABLE t_meta.parent (id serial PRIMARY KEY, code varchar(10) NOT NULL UNIQUE, note text DEFAULT 'x')",
                "CREATE TABLE t_meta.child (id int PRIMARY KEY, parent_id int REFERENCES t_meta.parent (id) ON DELETE CASCADE, amount numeric(10,2))",
                "CREATE TABLE t_meta.grandchild (extra int) INHERITS (t_meta.child)",
                "CREATE TABLE t_meta.\"Mixed\" (a int)",
                "CREATE INDEX child_amount_idx ON t_meta.child (amount)",
                "CREATE VIEW t_meta.child_view AS SELECT id, amount FROM t_meta.child",
                "CREATE RULE meta_rule AS ON INSERT TO t_meta.child_view DO INSTEAD NOTHING",
                "CREATE SEQUENCE t_meta.meta_seq",
                "CREATE SEQUENCE t_meta.metaxseq",
                "CREATE FUNCTION t_meta.add_one(a int, OUT b int) AS 'SELECT a + 1' LANGUAGE sql",
                "CREATE FUNCTION t_meta.add_one(a text, OUT b text) AS 'SELECT a || ''1''' LANGUAGE sql",
                "CREATE FUNCTION t_meta.meta_acc(int, int, text) RETURNS int AS 'SELECT $1 + $2' LANGUAGE sql",
                "CREATE FUNCTION t_meta.meta_var(VARIADIC v int[]) RETURNS TABLE (r int) AS 'SELECT unnest(v)' LANGUAGE sql",
                "CREATE AGGREGATE t_meta.meta_sum(int) (SFUNC = int4pl, STYPE = int)",
                "CREATE AGGREGATE t_meta.meta_sum2(int, text) (SFUNC = t_meta.meta_acc, STYPE = int)",
                "CREATE FUNCTION t_meta.meta_trg() RETURNS trigger AS 'BEGIN RETURN NEW; END' LANGUAGE plpgsql",
                "CREATE TYPE t_meta.meta_pair AS (x int, y text)",
                "CREATE DOMAIN t_meta.meta_posint AS int CHECK (VALUE > 0)",
                "CREATE FUNCTION t_meta.pair_to_text(t_meta.meta_pair) RETURNS text AS 'SELECT $1.y' LANGUAGE sql",
                "CREATE CAST (t_meta.meta_pair AS text) WITH FUNCTION t_meta.pair_to_text(t_meta.meta_pair)",
                "CREATE OPERATOR t_meta.#@# (LEFTARG = int, RIGHTARG = int, PROCEDURE = int4pl)",
                "CREATE OPERATOR CLASS t_meta.meta_poly_ops FOR TYPE polygon USING gist AS OPERATOR 3 &&, "
                    + "FUNCTION 1 gist_poly_consistent(internal, polygon, smallint, oid, internal), FUNCTION 2 gist_box_union(internal, internal), "
                    + "FUNCTION 3 gist_poly_compress(internal), FUNCTION 4 gist_box_decompress(internal), "
                    + "FUNCTION 5 gist_box_penalty(internal, internal, internal), FUNCTION 6 gist_box_picksplit(internal, internal), "
                    + "FUNCTION 7 gist_box_same(box, box, internal), STORAGE box",
                "CREATE ROLE t_meta_group NOLOGIN",
                "GRANT t_meta_group TO test",
            };

            public MetaSchema()
            {
                using (var connection = TestServer.Open())
                {
                    foreach (string sql in Setup)
                    {
                        // Setup runs once per test class through IClassFixture, so every test in
                        // the class sees the same objects.
                        TestServer.Scalar(connection, sql);
                    }
                }
            }

            public void Dispose()
            {
                using (var connection = TestServer.Open())
                {
                    // CASCADE removes everything in t_meta. The role is not a schema object, so it
                    // is dropped separately.
                    TestServer.Scalar(connection, "DROP SCHEMA t_meta CASCADE");
                    TestServer.Scalar(connection, "DROP ROLE t_meta_group");
                }
            }
        }

        [Fact]
        public void UsersGroupsDatabasesSchemasAndLanguagesComeFromTheServer()
        {
            using (var connection = TestServer.Open())
            {
                // Single fails unless the "test" restriction gives exactly one user row.
                DataRow user = connection.GetSchema("Users", new[] { "test" }).Rows.Cast<DataRow>().Single();
                int userId = Convert.ToInt32(TestServer.Scalar(connection, "SELECT usesysid FROM pg_user WHERE usename = 'test'"));
                Assert.Equal(userId, user["Id"]);
                // The stored password is an md5 hash string, not the plain password.
                Assert.StartsWith("md5", (string)user["Password"]);

                DataRow group = connection.GetSchema("Groups", new[] { "t_meta_group" }).Rows.Cast<DataRow>().Single();
                // The GRANT in Setup makes the test user the only member, so Members holds that
                // user's usesysid. A built-in role with no members gives an empty array, not null.
                Assert.Equal(new[] { userId }, (int[])group["Members"]);
                Assert.Empty((int[])Row(connection.GetSchema("Groups"), "Name", "pg_signal_backend")["Members"]);

                // For Databases the name is the third restriction, and the first two are left
                // null.
                DataRow database = connection.GetSchema("Databases", new[] { null, null, "test" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("UTF8", database["encoding"]);
                Assert.Equal(true, database["AllowConnections"]);

                DataRow schema = connection.GetSchema("Schemas", new[] { "t_meta" }).Rows.Cast<DataRow>().Single();
                Assert.Equal(2, schema["nsptyp"]);
                Assert.Equal("test", schema["Definer"]);

                DataRow language = connection.GetSchema("Languages", new[] { "plpgsql" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("plpgsql_call_handler", language["Handler"]);
            }
        }

        [Fact]
        public void TablesViewsColumnsSequencesRulesAndInheritanceComeFromTheServer()
        {
            using (var connection = TestServer.Open())
            {
                DataTable tables = connection.GetSchema("Tables", new[] { "t_meta" });
                // The ordinal sort puts "Mixed" first because upper-case letters come before
                // lower-case ones. Only t_meta tables appear: the view is left out.
                Assert.Equal(new[] { "Mixed", "child", "grandchild", "parent" }, Column(tables, "Name").OrderBy(n => n, StringComparer.Ordinal));
                // The Constraint column carries the table's primary key name.
                Assert.Equal("parent_pkey", Row(tables, "Name", "parent")["Constraint"]);
                Assert.Equal("test", Row(tables, "Name", "parent")["Database"]);

                DataRow view = connection.GetSchema("Views", new[] { "t_meta" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("child_view", view["Name"]);
                // SSISTables lists the view together with the tables and marks it with the type
                // View.
                Assert.Equal("View", Row(connection.GetSchema("SSISTables", new[] { "t_meta" }), "Name", "child_view")["TableType"]);

                DataTable columns = connection.GetSchema("Columns", new[] { "t_meta", "parent" });
                // Columns come in declaration order, not sorted.
                Assert.Equal(new[] { "id", "code", "note" }, Column(columns, "Name"));
                Assert.Equal("parent_id_seq", Row(columns, "Name", "id")["sername"]);
                // serial makes the sequence parent_id_seq and a nextval default that names it with
                // its schema.
                Assert.Equal("nextval('t_meta.parent_id_seq'::regclass)", Row(columns, "Name", "id")["DefaultValue"]);
                Assert.Equal("varchar", Row(columns, "Name", "code")["TypeName"]);
                Assert.Equal(10, Row(columns, "Name", "code")["Precision"]);
                // In Columns, Nullable is the text "true" or "false", while SSISColumns below
                // reports 1 for a nullable column.
                Assert.Equal("false", Row(columns, "Name", "code")["Nullable"]);
                Assert.Equal("true", Row(columns, "Name", "note")["Nullable"]);
                Assert.Equal(1, Row(connection.GetSchema("SSISColumns", new[] { "t_meta", "parent", "note" }), "Name", "note")["Nullable"]);

                // All three sequences come back in this order: the two named ones and the one
                // serial made for parent.id.
                Assert.Equal(new[] { "meta_seq", "metaxseq", "parent_id_seq" }, Column(connection.GetSchema("Sequences", new[] { "t_meta" }), "Name"));

                // For Rules the schema is the third restriction.
                DataRow rule = Row(connection.GetSchema("Rules", new[] { null, null, "t_meta" }), "Name", "meta_rule");
                Assert.Equal("child_view", rule["Table"]);
                Assert.Equal("INSERT", rule["EventType"]);
                Assert.Equal(true, rule["IsInstead"]);
                Assert.Contains("DO INSTEAD NOTHING", (string)rule["definition"]);

                // grandchild is the only table made with INHERITS, so NestedTables has one row
                // that names child as its parent.
                DataRow nested = connection.GetSchema("NestedTables", new[] { null, "t_meta" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("grandchild", nested["name"]);
                Assert.Equal("child", nested["ParentTable"]);
            }
        }

        [Fact]
        public void KeysAndIndexesComeFromTheServer()
        {
            using (var connection = TestServer.Open())
            {
                Assert.Equal(new[] { "parent_pkey" }, Column(connection.GetSchema("PrimaryKeys", new[] { "t_meta", "parent" }), "Name"));
                // UNIQUE on code gives parent_code_key. For UniqueKeys the schema is the second
                // restriction.
                Assert.Equal(new[] { "parent_code_key" }, Column(connection.GetSchema("UniqueKeys", new[] { null, "t_meta" }), "Name"));

                DataRow foreignKey = connection.GetSchema("ForeignKeys", new[] { "t_meta" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("child_parent_id_fkey", foreignKey["Name"]);
                Assert.Equal("parent_pkey", foreignKey["ReferencedKey"]);
                // ON DELETE CASCADE shows up as the action code "c".
                Assert.Equal("c", foreignKey["DeleteActionCode"]);

                DataRow keyColumn = connection.GetSchema("ForeignKeyColumns", new[] { "t_meta" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("parent_id", keyColumn["Name"]);
                Assert.Equal("id", keyColumn["RefColumn"]);

                DataRow index = connection.GetSchema("Indexes", new[] { "t_meta", "child", "child_amount_idx" }).Rows.Cast<DataRow>().Single();
                // amount is the third column of child (id, parent_id, amount), so the index lists
                // column number 3.
                Assert.Equal(new short[] { 3 }, (short[])index["Columns"]);
                Assert.Equal(false, index["IsUnique"]);

                DataRow indexColumn = connection.GetSchema("IndexColumns", new[] { "t_meta", "child", "child_amount_idx" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("amount", indexColumn["Name"]);
                Assert.Equal("numeric", indexColumn["Typename"]);
                // numeric(10,2) is reported as precision and scale packed into one int: (10 << 16)
                // + 2 = 655362.
                Assert.Equal((10 << 16) + 2, indexColumn["Precision"]);

                // The comments and extra tables are made in a transaction that is disposed without
                // Commit, so they are rolled back and other tests never see them.
                using (connection.BeginTransaction())
                {
                    TestServer.Scalar(connection, "COMMENT ON TABLE t_meta.child IS 'table'");
                    TestServer.Scalar(connection, "COMMENT ON COLUMN t_meta.child.amount IS 'column'");
                    TestServer.Scalar(connection, "COMMENT ON INDEX t_meta.child_amount_idx IS 'index'");
                    // The description column carries the index comment, not the table or column
                    // comment.
                    Assert.Equal(new[] { "index" }, Column(connection.GetSchema("Indexes", new[] { "t_meta", "child", "child_amount_idx" }), "description"));

                    // Same-named tables in another schema and names that match as LIKE patterns stay apart;
                    // key columns pair in key order.
                    foreach (string sql in new[] { "CREATE SCHEMA t_meta2", "CREATE TABLE t_meta2.parent (x int)", "CREATE TABLE t_meta2.child (a int, b int)",
                        "CREATE TABLE t_meta.pa_x (id int PRIMARY KEY)", "CREATE TABLE t_meta.paxx (other int)",
                        "CREATE TABLE t_meta.ch_x (r int REFERENCES t_meta.pa_x)", "CREATE TABLE t_meta.chxx (s int)",
                        "CREATE TABLE t_meta.pk2 (x int, y int, PRIMARY KEY (x, y))", "CREATE TABLE t_meta.fk2 (a int, b int, FOREIGN KEY (b, a) REFERENCES t_meta.pk2)" })
                    {
                        TestServer.Scalar(connection, sql);
                    }
                    // t_meta2 reuses the names parent and child in another schema. pa_x and ch_x
                    // contain '_', which as a LIKE pattern would also match paxx and chxx. fk2
                    // declares (b, a) referencing pk2's key (x, y), so pairing in key order gives
                    // b:x and a:y.
                    var pairs = connection.GetSchema("ForeignKeyColumns", new[] { "t_meta" }).Rows.Cast<DataRow>().Select(r => r["Name"] + ":" + r["RefColumn"]);
                    Assert.Equal(new[] { "a:y", "b:x", "parent_id:id", "r:id" }, pairs.OrderBy(p => p, StringComparer.Ordinal));
                }
            }
        }

        [Fact]
        public void FunctionsAggregatesArgumentsTriggersOperatorsAndCastsComeFromTheServer()
        {
            using (var connection = TestServer.Open())
            {
                DataTable functions = connection.GetSchema("Functions", new[] { "t_meta", "add_one" });
                Assert.Equal(new[] { "sql", "sql" }, Column(functions, "Language"));
                // The int overload comes first; its one argument type is int4, oid 23.
                Assert.Equal(new[] { 23 }, (int[])functions.Rows[0]["ArgumentTypes"]);

                // For AggregateFunctions the first restriction is a LIKE pattern, so meta_sum%
                // matches both meta_sum and meta_sum2. inputTypeName joins several argument types
                // with commas.
                DataTable aggregates = connection.GetSchema("AggregateFunctions", new[] { "meta_sum%" });
                Assert.Equal("int4", Row(aggregates, "Function", "meta_sum")["inputTypeName"]);
                Assert.Equal("int4,text", Row(aggregates, "Function", "meta_sum2")["inputTypeName"]);

                DataTable arguments = connection.GetSchema("Arguments", new[] { "t_meta", "add_one" });
                // With no overload number, Arguments describes the first add_one, the int one. Its
                // OUT parameter is listed as its own row after the IN one.
                Assert.Equal(new[] { "a:IN:int4", "b:OUT:int4" }, arguments.Rows.Cast<DataRow>().Select(r => r["Name"] + ":" + r["Direction"] + ":" + r["DataType"]));

                // The query takes the schema of the returned type (trigger, in pg_catalog), not of the function.
                DataRow trigger = connection.GetSchema("Triggers", new[] { "meta_trg", "pg_catalog" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("plpgsql", trigger["Language"]);

                // An operator is found by its symbol alone, with no schema restriction.
                DataRow op = connection.GetSchema("Operators", new[] { "#@#" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("int4pl", op["operFunction"]);

                DataRow opClass = connection.GetSchema("OperatorClasses", new[] { "t_meta" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("gist", opClass["AccessMethod"]);
                // The key type is box, which comes from STORAGE box in the operator class
                // definition. The pg_catalog query shows that built-in classes such as btree on
                // int4 are listed as well.
                Assert.Equal("box", opClass["keytypename"]);
                Assert.Contains(connection.GetSchema("OperatorClasses", new[] { "pg_catalog" }).Rows.Cast<DataRow>(),
                    r => (string)r["intypename"] == "int4" && (string)r["AccessMethod"] == "btree");

                // For Casts the schema is the third restriction, and only the cast made in Setup
                // matches it.
                DataRow cast = connection.GetSchema("Casts", new[] { null, null, "t_meta" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("meta_pair", cast["SourceType"]);
                Assert.Equal("text", cast["TargetType"]);
                Assert.Equal("pair_to_text", cast["Function"]);
            }
        }

        [Fact]
        public void TypesDomainsAndCompositeAttributesComeFromTheServer()
        {
            using (var connection = TestServer.Open())
            {
                // Types reports the kind of each type: "composite" for the CREATE TYPE and
                // "domain" for the CREATE DOMAIN.
                Assert.Equal("composite", Row(connection.GetSchema("Types", new[] { "t_meta", "meta_pair" }), "name", "meta_pair")["Type"]);
                Assert.Equal("domain", Row(connection.GetSchema("Types", new[] { "t_meta", "meta_posint" }), "name", "meta_posint")["Type"]);

                DataRow domain = connection.GetSchema("Domains", new[] { "t_meta" }).Rows.Cast<DataRow>().Single();
                Assert.Equal("meta_posint", domain["Name"]);
                Assert.Equal("int4", domain["basetype"]);

                // For CompositeTypeAttributes the type name comes before the schema. Attributes
                // come back in declaration order.
                DataTable attributes = connection.GetSchema("CompositeTypeAttributes", new[] { "meta_pair", "t_meta" });
                Assert.Equal(new[] { "x:int4", "y:text" }, attributes.Rows.Cast<DataRow>().Select(r => r["Name"] + ":" + r["typname"]));
            }
        }

        [Fact]
        public void StaticCollectionsAreComplete()
        {
            using (var connection = TestServer.Open())
            {
                DataTable collections = connection.GetSchema();
                // The collection list must have 32 rows.
                Assert.Equal(32, collections.Rows.Count);
                var restrictionCounts = connection.GetSchema("Restrictions").Rows.Cast<DataRow>()
                    .GroupBy(r => ((string)r["CollectionName"]).ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Count());
                foreach (DataRow row in collections.Rows)
                {
                    // Collection names are matched case-insensitively. TryGetValue leaves count at
                    // 0 for a collection with no restriction rows, so NumberOfRestrictions must
                    // then be 0 too.
                    restrictionCounts.TryGetValue(((string)row["CollectionName"]).ToLowerInvariant(), out int count);
                    Assert.Equal(row["NumberOfRestrictions"], count);
                }

                var words = Column(connection.GetSchema("ReservedWords"), "Name");
                using (var command = new PgSqlCommand("SELECT upper(word) FROM pg_get_keywords() WHERE catcode = 'R'", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Every reserved keyword the server reports, in upper case, must appear in
                        // ReservedWords. Extra words in the collection do not fail the test.
                        Assert.Contains(reader.GetString(0), words);
                    }
                }

                DataRow source = connection.GetSchema("DataSourceInformation").Rows.Cast<DataRow>().Single();
                Assert.Equal(connection.ServerVersion, source["DataSourceProductVersion"]);
                Assert.StartsWith("10.", (string)source["DataSourceProductVersionNormalized"]);
            }
        }

        [Fact]
        public void DataTypesListEveryMappedTypeWithTheTypeTheReaderReturns()
        {
            using (var connection = TestServer.Open())
            {
                DataTable types = connection.GetSchema("DataTypes");
                // The positive values of PgSqlType, without duplicates, must be exactly the
                // ProviderDbType values of DataTypes. Distinct is there because several enum names
                // can share a value.
                var mapped = Enum.GetValues(typeof(PgSqlType)).Cast<int>().Where(oid => oid > 0).Distinct().OrderBy(oid => oid);
                Assert.Equal(mapped, types.Rows.Cast<DataRow>().Select(r => (int)r["ProviderDbType"]).OrderBy(oid => oid));
                foreach (DataRow type in types.Rows)
                {
                    // CreateFormat may hold {0} and {1} placeholders for size arguments, and both
                    // are filled with 1. Casting NULL to the resulting type gives a one-column
                    // result of that type.
                    string sql = "SELECT NULL::" + string.Format((string)type["CreateFormat"], 1, 1);
                    using (var command = new PgSqlCommand(sql, connection))
                    using (var reader = command.ExecuteReader())
                    {
                        // The .NET type the reader reports for that column must match the DataType
                        // string of the row.
                        Assert.Equal(type["DataType"], reader.GetFieldType(0).FullName);
                    }
                }
            }
        }

        [Theory]
        [InlineData("Tables", "Name", "child,grandchild", "t_meta", "%child")]
        [InlineData("Sequences", "Name", "meta_seq", "t_meta", "meta_seq")]
        [InlineData("Tables", "Name", "Mixed", "\"t_meta\"", "\"Mixed\"")]
        [InlineData("Tables", "Name", "", "t_meta", "")]
        [InlineData("IndexColumns", "Name", "amount", "t_meta", "", "child_amount_idx")]
        [InlineData("Functions", "name", "add_one", "t_meta", "add%", null, null, null, null, "text")]
        [InlineData("Arguments", "DataType", "text,text", "t_meta", "add_one:2")]
        [InlineData("Arguments", "DataType", "", "t_meta")]
        [InlineData("Arguments", "Direction", "IN,OUT", "t_meta", "meta_var")]
        public void RestrictionsFilterRows(string collection, string column, string expected, params string[] restrictions)
        {
            // Cases in order: "%child" is a LIKE pattern that matches child and grandchild; an
            // exact name matches only itself; double-quoted names match exactly, which lets
            // "Mixed" keep its case; an empty name matches nothing; an empty table restriction
            // with an index name still finds amount; the tenth Functions restriction "text" picks
            // the text overload; "add_one:2" picks the second overload; Arguments with no function
            // name returns nothing; and meta_var lists its VARIADIC input and its table result as
            // IN and OUT.
            Assert.Equal(expected, string.Join(",", Column(Schema(collection, restrictions), column)));
        }

        [Fact]
        public void NullRestrictionsTakeTheDefaultsAndNamesIgnoreCase()
        {
            using (var connection = TestServer.Open("Initial Schema=t_meta"))
            {
                // With no restrictions, Sequences uses the Initial Schema from the connection
                // string. The collection name is matched regardless of case.
                Assert.Equal(new[] { "meta_seq", "metaxseq", "parent_id_seq" }, Column(connection.GetSchema("SEQUENCES"), "Name"));
                string oid = Convert.ToString(TestServer.Scalar(connection, "SELECT 't_meta.meta_acc'::regproc::oid"));
                // The eighth Functions restriction is a function oid, and the server resolves
                // meta_acc's oid here.
                Assert.Equal(new[] { "meta_acc" }, Column(connection.GetSchema("functions", new[] { null, null, null, null, null, null, null, oid }), "name"));

                var culture = CultureInfo.CurrentCulture;
                // In the Turkish culture, upper-casing "i" does not give "I", so a
                // culture-dependent name comparison would fail to find the index. The finally
                // block restores the culture so that other tests do not run under tr-TR.
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                try
                {
                    Assert.Single(connection.GetSchema("Indexes", new[] { "t_meta", "child", "child_amount_idx" }).Rows);
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void UnknownOrUnsupportedCollectionsAndClosedConnectionsAreRefused()
        {
            using (var connection = TestServer.Open())
            {
                var unknown = Assert.Throws<ArgumentException>(() => connection.GetSchema("NoSuchCollection"));
                // An unknown name gives ArgumentException with this exact message, while a known
                // but unsupported collection gives NotSupportedException.
                Assert.Equal("The requested collection 'NoSuchCollection' is not defined.", unknown.Message);
                Assert.Throws<NotSupportedException>(() => connection.GetSchema("Conversions"));
                connection.Close();
                // Once the connection is closed, GetSchema refuses with InvalidOperationException
                // and does not reopen it.
                var closed = Assert.Throws<InvalidOperationException>(() => connection.GetSchema("Tables"));
                Assert.Equal("The connection must be open.", closed.Message);
            }
        }

        /// <summary>
        /// Opens a connection of its own for one GetSchema call. The returned DataTable still holds
        /// its rows after that connection is disposed.
        /// </summary>
        private static DataTable Schema(string collection, params string[] restrictions)
        {
            using (var connection = TestServer.Open())
            {
                return connection.GetSchema(collection, restrictions);
            }
        }

        private static string[] Column(DataTable table, string column)
        {
            // Convert.ToString turns null or DBNull into an empty string, which is how an empty
            // result in a theory joins to "".
            return table.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[column])).ToArray();
        }

        private static DataRow Row(DataTable table, string column, string value)
        {
            // Single throws when no row or more than one row has the value, so each call also
            // checks uniqueness.
            return table.Rows.Cast<DataRow>().Single(row => Convert.ToString(row[column]) == value);
        }
    }
}
