/*
 * Round-trips PostgreSQL value types through PgSqlParameter and PgSqlDataReader. BothPaths doubles
 * each case list into prepared and unprepared theory rows. RoundTrip opens a connection, runs
 * optional setup SQL, sends one parameter cast to the SQL type, and returns both the typed reading
 * and the server's text of the same value. Most tests compare the value sent with the value read
 * back, and the server text with an expected canonical string. The Schema fixture makes the t_val
 * schema and its composite type once for the class; RowTypeIsLoadedPerDatabase creates and drops
 * two databases of its own, and ValueTypeCorners runs without a server.
 */
namespace Devart.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// P5: each value goes to the server as a parameter, on the prepared (binary) path and on the
    /// UnpreparedExecute (text) path, and comes back through its typed getter equal to what was sent;
    /// the server's own text of the value is checked too.
    /// </summary>
    public class ValueTypeTests : IClassFixture<ValueTypeTests.Schema>
    {
        public class Schema : TestSchema
        {
            /// <summary>
            /// The composite type gives RowRoundTrips an int, a text, a numeric and a timestamp
            /// field to carry.
            /// </summary>
            public Schema() : base("t_val", "CREATE TYPE t_val.pair AS (a int, b text, c numeric, d timestamp)")
            {
            }
        }

        /// <summary>Each case once per path: prepared (false) and UnpreparedExecute (true).</summary>
        private static IEnumerable<object[]> BothPaths(params object[][] cases)
        {
            // All prepared rows come first, then all unprepared ones, each with the flag in front;
            // the eight TimeStamps cases become sixteen theory rows.
            foreach (var unprepared in new[] { false, true })
            {
                foreach (var row in cases)
                {
                    yield return new object[] { unprepared }.Concat(row).ToArray();
                }
            }
        }

        /// <summary>
        /// Sends the parameter in SELECT CAST(:p AS type), CAST(CAST(:p AS type) AS text) and gives the reader on
        /// its row to <paramref name="read"/>; also returns the server's text of the value.
        /// </summary>
        private static T RoundTrip<T>(bool unprepared, string sqlType, PgSqlParameter parameter, Func<PgSqlDataReader, T> read, out string serverText, string setup = null)
        {
            using (var connection = TestServer.Open())
            {
                if (setup != null)
                {
                    TestServer.Scalar(connection, setup);
                }
                // The same :p is used twice; the second column casts to text, so the server's own
                // rendering comes back beside the typed value.
                var sql = string.Format("SELECT CAST(:p AS {0}), CAST(CAST(:p AS {0}) AS text)", sqlType);
                using (var command = new PgSqlCommand(sql, connection))
                {
                    command.UnpreparedExecute = unprepared;
                    // The name is set here, so callers build parameters without one; a parameter
                    // object must not be reused across calls, because it is added to a new command
                    // each time.
                    parameter.ParameterName = "p";
                    command.Parameters.Add(parameter);
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        // The server text is read before the delegate runs, so read only has to
                        // handle column 0.
                        serverText = reader.GetString(1);
                        return read(reader);
                    }
                }
            }
        }

        public static IEnumerable<object[]> TimeStamps => BothPaths(
            new object[] { "date", PgSqlType.Date, "2024-02-29", "2024-02-29" },
            new object[] { "date", PgSqlType.Date, "0044-03-15 BC", "0044-03-15 BC" },
            new object[] { "date", PgSqlType.Date, "infinity", "infinity" },
            new object[] { "timestamp", PgSqlType.TimeStamp, "2024-02-29 13:14:15.123456", "2024-02-29 13:14:15.123456" },
            new object[] { "timestamp", PgSqlType.TimeStamp, "0044-03-15 12:00:01.5 BC", "0044-03-15 12:00:01.5 BC" },
            new object[] { "timestamp", PgSqlType.TimeStamp, "-infinity", "-infinity" },
            new object[] { "timestamptz", PgSqlType.TimeStampTZ, "2024-07-01 13:14:15.25+00", "2024-07-01 18:44:15.25+05:30" },
            new object[] { "timestamptz", PgSqlType.TimeStampTZ, "infinity", "infinity" });

        [Theory]
        [MemberData(nameof(TimeStamps))]
        public void TimeStampRoundTrips(bool unprepared, string sqlType, PgSqlType type, string text, string expectedServerText)
        {
            // The second argument marks the with-time-zone form, so offsets are parsed only for
            // timestamptz.
            var sent = PgSqlTimeStamp.Parse(text, type == PgSqlType.TimeStampTZ);
            Assert.Equal(text, sent.ToString());

            string serverText;
            var got = RoundTrip(unprepared, sqlType, new PgSqlParameter { PgSqlType = type, Value = sent },
                r => r.GetPgSqlTimeStamp(0), out serverText, "SET TIME ZONE 'Asia/Kolkata'");

            Assert.Equal(expectedServerText, serverText);
            Assert.Equal(sent, got);
            // The value read back prints the original +00 text even though the server printed it
            // in the session zone.
            Assert.Equal(text, got.ToString());
        }

        public static IEnumerable<object[]> Times => BothPaths(
            new object[] { "time", PgSqlType.Time, "13:14:15.25" },
            new object[] { "timetz", PgSqlType.TimeTZ, "13:14:15.25+00" });

        [Theory]
        [MemberData(nameof(Times))]
        public void TimeOfDayRoundTrips(bool unprepared, string sqlType, PgSqlType type, string expectedServerText)
        {
            // The same time of day is sent for both types; the expected server text shows timetz
            // adding +00.
            var sent = PgSqlTimeStamp.Parse("13:14:15.25", "HH24:MI:SS.US");

            string serverText;
            var got = RoundTrip(unprepared, sqlType, new PgSqlParameter { PgSqlType = type, Value = sent },
                r => r.GetTimeSpan(0), out serverText);

            Assert.Equal(expectedServerText, serverText);
            // Only the time-of-day part is compared, because GetTimeSpan returns a TimeSpan.
            Assert.Equal(sent.TimeOfDay, got);
        }

        /// <summary>
        /// The cases mix months, days and clock parts with opposite signs and hours beyond 24,
        /// which a single TimeSpan cannot tell apart.
        /// </summary>
        public static IEnumerable<object[]> Intervals => BothPaths(
            new object[] { "1 year 2 mons 3 days 04:05:06.789" },
            new object[] { "-1 days +02:00:00" },
            new object[] { "200:00:00" },
            new object[] { "-3 mons -00:00:00.000001" });

        [Theory]
        [MemberData(nameof(Intervals))]
        public void IntervalRoundTrips(bool unprepared, string text)
        {
            var sent = PgSqlInterval.Parse(text);
            Assert.Equal(text, sent.ToString());

            string serverText;
            var got = RoundTrip(unprepared, "interval", new PgSqlParameter { PgSqlType = PgSqlType.Interval, Value = sent },
                r => Tuple.Create(r.GetPgSqlInterval(0), r.GetTimeSpan(0)), out serverText);

            Assert.Equal(text, serverText);
            Assert.Equal(sent, got.Item1);
            // The explicit conversion to TimeSpan must match what the reader's GetTimeSpan gives
            // for the same interval.
            Assert.Equal((TimeSpan)sent, got.Item2);
        }

        public static IEnumerable<object[]> Arrays => BothPaths(
            new object[] { "int[]", "{1,-2,3}" },
            new object[] { "int[]", "{{1,2,3},{4,5,6}}" },
            new object[] { "text[]", "{a,\"b c\",O'Brien,\"q\\\"x\",\"back\\\\slash\",\"C:\\\\dir\\\\\",\"NULL\",NULL}" },
            new object[] { "timestamp[]", "{\"2024-02-29 13:14:15.5\",\"1999-12-31 00:00:00\"}" },
            new object[] { "int[]", "{7,NULL,9}" },
            new object[] { "point[]", "{\"(1,2)\",\"(3.5,-4)\"}" },
            new object[] { "box[]", "{(3,4),(1,2);(6,5),(0,0)}" },
            new object[] { "numeric[]", "{1.5,123456789.123456}" },
            new object[] { "uuid[]", "{0f8fad5b-d9cb-469f-a165-70867728950e,NULL}" });

        [Theory]
        [MemberData(nameof(Arrays))]
        public void ArrayRoundTrips(bool unprepared, string sqlType, string text)
        {
            // Each array SQL type maps to its element type; a type not in the map throws
            // KeyNotFoundException.
            var elementType = new Dictionary<string, PgSqlType>
            {
                { "int[]", PgSqlType.Int }, { "text[]", PgSqlType.Text },
                { "timestamp[]", PgSqlType.TimeStamp }, { "point[]", PgSqlType.Point }, { "box[]", PgSqlType.Box },
                { "numeric[]", PgSqlType.Numeric }, { "uuid[]", PgSqlType.Uuid }
            }[sqlType];
            var sent = PgSqlArray.Parse(text, elementType);
            // Reparsing ToString must give an equal array by ==, so the client's own text keeps
            // quoting, NULLs and nesting.
            Assert.True(PgSqlArray.Parse(sent.ToString(), elementType) == sent);

            string serverText;
            var got = RoundTrip(unprepared, sqlType, new PgSqlParameter { PgSqlType = PgSqlType.Array, Value = sent },
                r => r.GetPgSqlArray(0), out serverText);

            // The cases are written exactly as the server prints them, including quoting and the
            // semicolon that box arrays use between elements.
            Assert.Equal(text, serverText);
            Assert.Equal(sent.Rank, got.Rank);
            // Elements are compared as strings, with NULL elements staying null, before the final
            // == check on the whole array.
            Assert.Equal(sent.Cast<object>().Select(e => e?.ToString()), got.Cast<object>().Select(e => e?.ToString()));
            Assert.True(sent == got);
        }

        public static IEnumerable<object[]> Geometrics => BothPaths(
            new object[] { "point", PgSqlType.Point, "(1.5,-2)" },
            new object[] { "lseg", PgSqlType.LSeg, "[(1,2),(3,4)]" },
            new object[] { "box", PgSqlType.Box, "(3,4),(1,2)" },
            new object[] { "path", PgSqlType.Path, "[(0,0),(1,1),(2,0)]" },
            new object[] { "path", PgSqlType.Path, "((0,0),(1,1),(2,0))" },
            new object[] { "polygon", PgSqlType.Polygon, "((0,0),(1,1),(2,0))" },
            new object[] { "circle", PgSqlType.Circle, "<(1,2),3>" });

        [Theory]
        [MemberData(nameof(Geometrics))]
        public void GeometricRoundTrips(bool unprepared, string sqlType, PgSqlType type, string text)
        {
            object sent;
            Func<PgSqlDataReader, object> read;
            // Each geometric type pairs its parser with its reader getter; the default case
            // handles circle, the only remaining type in Geometrics.
            switch (type)
            {
                case PgSqlType.Point: sent = PgSqlPoint.Parse(text); read = r => r.GetPgSqlPoint(0); break;
                case PgSqlType.LSeg: sent = PgSqlLSeg.Parse(text); read = r => r.GetPgSqlLSeg(0); break;
                case PgSqlType.Box: sent = PgSqlBox.Parse(text); read = r => r.GetPgSqlBox(0); break;
                case PgSqlType.Path: sent = PgSqlPath.Parse(text); read = r => r.GetPgSqlPath(0); break;
                case PgSqlType.Polygon: sent = PgSqlPolygon.Parse(text); read = r => r.GetPgSqlPolygon(0); break;
                default: sent = PgSqlCircle.Parse(text); read = r => r.GetPgSqlCircle(0); break;
            }
            // The input text must already be in the client's canonical form, and that form must
            // match the server's.
            Assert.Equal(text, sent.ToString());

            string serverText;
            var got = RoundTrip(unprepared, sqlType, new PgSqlParameter { PgSqlType = type, Value = sent }, read, out serverText);

            Assert.Equal(text, serverText);
            Assert.Equal(sent, got);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RowRoundTrips(bool unprepared)
        {
            using (var connection = TestServer.Open())
            {
                // The row is built from the type name over an open connection so that its
                // attributes a to d are known before they are assigned.
                var sent = new PgSqlRow("t_val.pair", connection);
                sent["a"] = 7;
                sent["b"] = "x, \"y\"";
                sent["c"] = 12.25m;
                sent["d"] = new DateTime(2024, 2, 29, 13, 14, 15);

                using (var command = new PgSqlCommand("SELECT CAST(:p AS t_val.pair), CAST(CAST(:p AS t_val.pair) AS text)", connection))
                {
                    command.UnpreparedExecute = unprepared;
                    // RowTypeName tells the parameter which composite type to send.
                    command.Parameters.Add(new PgSqlParameter { ParameterName = "p", RowTypeName = "t_val.pair", Value = sent });
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        // The server quotes fields that hold commas, quotes or spaces, and doubles
                        // the inner double quotes.
                        Assert.Equal("(7,\"x, \"\"y\"\"\",12.25,\"2024-02-29 13:14:15\")", reader.GetString(1));

                        var rowType = reader.GetPgSqlRowType(0);
                        Assert.Equal("pair", rowType.Name.Split('.').Last());
                        Assert.Equal(new[] { "a", "b", "c", "d" }, rowType.Attributes.Cast<PgSqlAttribute>().Select(a => a.Name));

                        var got = reader.GetPgSqlRow(0);
                        Assert.Equal(7, Convert.ToInt32(got["a"]));
                        Assert.Equal("x, \"y\"", got["b"].ToString());
                        Assert.Equal(12.25m, Convert.ToDecimal(got["c"]));
                        // Field d may come back as a PgSqlTimeStamp or as a plain date value, and
                        // both forms are accepted.
                        Assert.Equal(new DateTime(2024, 2, 29, 13, 14, 15), Convert.ToDateTime(got["d"] is PgSqlTimeStamp ? ((PgSqlTimeStamp)got["d"]).Value : got["d"]));

                        // The empty last field parses as NULL, and the doubled quotes inside the
                        // quoted field collapse to single ones.
                        var parsed = PgSqlRow.Parse(rowType, "(8,\"u, \"\"v\"\"\",1.5,)");
                        Assert.Equal("u, \"v\"", parsed["b"].ToString());
                        Assert.Equal(parsed.ToString(), PgSqlRow.Parse(rowType, parsed.ToString()).ToString());
                        // A new row of the same type with all fields empty is not equal to one
                        // that holds values.
                        Assert.False(new PgSqlRow(rowType).Equals(parsed));
                        parsed.Clear();
                        // Clear empties all four fields, and the text keeps one empty slot per
                        // attribute.
                        Assert.Equal("(,,,)", parsed.ToString());
                        Assert.Equal("", PgSqlRow.Parse(rowType, "(8,'\"\"')")["b"].ToString());
                        Assert.False(rowType.Equals(null) || rowType.Equals("pair"));
                    }
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BitArrayRoundTrips(bool unprepared)
        {
            // Bits print in array order, so true, true, false, false, false becomes 11000.
            var sent = new BitArray(new[] { true, true, false, false, false });

            string serverText;
            var got = RoundTrip(unprepared, "varbit", new PgSqlParameter { PgSqlType = PgSqlType.VarBit, Value = sent },
                r => r.GetBitArray(0), out serverText);

            Assert.Equal("11000", serverText);
            Assert.Equal(sent.Cast<bool>(), got.Cast<bool>());

            // For the varbit array, only the server's text is checked.
            RoundTrip(unprepared, "varbit[]", new PgSqlParameter { PgSqlType = PgSqlType.Array, Value = PgSqlArray.Parse("{101,1100110011}", PgSqlType.VarBit) },
                r => r.GetString(1), out serverText);
            Assert.Equal("{101,1100110011}", serverText);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BlobAndTextRoundTrip(bool unprepared)
        {
            // The bytes run from zero to the top byte value.
            var bytes = new byte[] { 0, 1, 39, 92, 127, 128, 255 };
            string serverText;
            var blob = RoundTrip(unprepared, "bytea", new PgSqlParameter { PgSqlType = PgSqlType.ByteA, Value = new PgSqlBlob(bytes) },
                r => r.GetPgSqlBlob(0), out serverText);
            // The server prints bytea in hex form, with \x followed by two hex digits per byte.
            Assert.Equal("\\x0001275c7f80ff", serverText);
            Assert.Equal(bytes, blob.Value);

            // The apostrophe, backslash and double quotes must survive the text path without being
            // escaped into the stored value.
            var text = "it's a \\ \"test\"";
            var got = RoundTrip(unprepared, "text", new PgSqlParameter { PgSqlType = PgSqlType.Text, Value = new PgSqlText(text) },
                r => r.GetPgSqlText(0), out serverText);
            Assert.Equal(text, serverText);
            Assert.Equal(text, got.Value);
        }

        [Fact]
        public void RowTypeIsLoadedPerDatabase()
        {
            // Pooling stays off so each Open starts a fresh session on the database it names.
            using (var connection = TestServer.Open("Pooling=false"))
            {
                TestServer.Scalar(connection, "DROP DATABASE IF EXISTS t_val_b");
                TestServer.Scalar(connection, "DROP DATABASE IF EXISTS t_val_a");
                TestServer.Scalar(connection, "CREATE DATABASE t_val_a");
                using (var a = TestServer.Open("Pooling=false;Database=t_val_a"))
                {
                    TestServer.Scalar(a, "CREATE TYPE pair AS (a int)");
                }
                // A copy keeps the type's OID; the added attribute makes the two types differ.
                TestServer.Scalar(connection, "CREATE DATABASE t_val_b TEMPLATE t_val_a");
                try
                {
                    // Visiting a, then b, then a again checks that b's two-attribute type does not
                    // replace a's in whatever the provider keeps per database.
                    foreach (var db in new[] { "t_val_a", "t_val_b", "t_val_a" })
                    {
                        using (var other = TestServer.Open("Pooling=false;Database=" + db))
                        {
                            if (db == "t_val_b")
                            {
                                // Adding the attribute only in t_val_b makes the copy's type
                                // differ from the original while it keeps the same OID.
                                TestServer.Scalar(other, "ALTER TYPE pair ADD ATTRIBUTE b text");
                            }
                            using (var reader = new PgSqlCommand("SELECT CAST(NULL AS pair)", other).ExecuteReader())
                            {
                                Assert.Equal(db == "t_val_b" ? 2 : 1, reader.GetPgSqlRowType(0).Attributes.Count);
                            }
                        }
                    }
                }
                finally
                {
                    // Both copies are dropped even when an assertion fails, so the next run's DROP
                    // IF EXISTS starts clean.
                    TestServer.Scalar(connection, "DROP DATABASE t_val_b");
                    TestServer.Scalar(connection, "DROP DATABASE t_val_a");
                }
            }
        }

        [Fact]
        public void ValueTypeCorners()
        {
            var matrix = PgSqlArray.Parse("{{1,2,3},{4,5,6}}", PgSqlType.Int);
            // A 2 by 3 matrix has no column index 4 and no dimension 3, so both calls must throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => matrix.GetValue(1, 4));
            Assert.Throws<ArgumentOutOfRangeException>(() => matrix.GetLength(3));
            Assert.False(matrix.Equals(null));
            // A default-constructed array must hash like PgSqlArray.Null.
            Assert.Equal(PgSqlArray.Null.GetHashCode(), new PgSqlArray().GetHashCode());
            Assert.Empty(PgSqlArray.Parse("{}", PgSqlType.Int).Cast<object>());

            var box = new PgSqlBox(0, 0, 1, 1);
            Assert.Equal(new PgSqlPoint(0, 0), box.LowerLeft);
            Assert.Equal(new PgSqlPoint(1, 1), box.UpperRight);

            var blob = new PgSqlBlob(new byte[] { 1, 2, 3 });
            // Write comes after the three-byte Read, and the value must end up as the original
            // three bytes followed by 4.
            Assert.Equal(3, blob.Read(new byte[3], 0, 3));
            Assert.False(blob.Equals(null));
            blob.Write(new byte[] { 4 }, 0, 1);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, blob.Value);

            // XmlSerializer builds each value from the element text alone.
            var xmlBlob = (PgSqlBlob)new System.Xml.Serialization.XmlSerializer(typeof(PgSqlBlob)).Deserialize(new System.IO.StringReader("<PgSqlBlob>AQID</PgSqlBlob>"));
            Assert.Equal(new byte[] { 1, 2, 3 }, xmlBlob.Value);
            var xmlText = (PgSqlText)new System.Xml.Serialization.XmlSerializer(typeof(PgSqlText)).Deserialize(new System.IO.StringReader("<PgSqlText>abc</PgSqlText>"));
            Assert.Equal("abc", xmlText.Value);
        }

        /// <summary>
        /// The expected money text carries the server's currency sign and thousands separators, and
        /// the last numeric case is the largest value a .NET decimal holds.
        /// </summary>
        public static IEnumerable<object[]> Numbers => BothPaths(
            new object[] { "money", PgSqlType.Money, "1.15", "$1.15" },
            new object[] { "money", PgSqlType.Money, "21474836.48", "$21,474,836.48" },
            new object[] { "numeric", PgSqlType.Numeric, "1.005", "1.005" },
            new object[] { "numeric", PgSqlType.Numeric, "-0.12340005", "-0.12340005" },
            new object[] { "numeric(12,3)", PgSqlType.Numeric, "123456789.120", "123456789.120" },
            new object[] { "numeric", PgSqlType.Numeric, "79228162514264337593543950335", "79228162514264337593543950335" });

        [Theory]
        [MemberData(nameof(Numbers))]
        public void MoneyAndNumericRoundTrip(bool unprepared, string sqlType, PgSqlType type, string value, string expectedServerText)
        {
            var sent = decimal.Parse(value, CultureInfo.InvariantCulture);

            string serverText;
            var got = RoundTrip(unprepared, sqlType, new PgSqlParameter { PgSqlType = type, Value = sent },
                r => r.GetDecimal(0), out serverText);

            Assert.Equal(expectedServerText, serverText);
            // Decimal equality ignores trailing zeros, so the numeric(12,3) case passes on value,
            // while its server text keeps the scale.
            Assert.Equal(sent, got);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UuidRoundTrips(bool unprepared)
        {
            var sent = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
            string serverText;
            var got = RoundTrip(unprepared, "uuid", new PgSqlParameter { PgSqlType = PgSqlType.Uuid, Value = sent },
                r => r.GetGuid(0), out serverText);
            // Guid.ToString gives lowercase hyphenated digits, the same form the server prints for
            // uuid.
            Assert.Equal(sent.ToString(), serverText);
            Assert.Equal(sent, got);
        }
    }
}
