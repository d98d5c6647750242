/*
 * Writes large objects through PgSqlLargeObject as a stream and compares them with the server's
 * copy. Bytes makes repeatable data from a seed. ServerBytes reads the whole object back with
 * lo_get on the same connection, and ReadAll drains a stream into an array of an exact length. The
 * first test writes, seeks, reads, truncates and unlinks the object, and it reopens the object
 * from an oid column. The second test checks that cached mode keeps every change on the client
 * until Close.
 */
namespace Devart.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// P16: large objects are written and read inside a transaction; the server's own copy
    /// (lo_get) is compared with what was written.
    /// </summary>
    public class LargeObjectTests
    {
        private static byte[] Bytes(int count, int seed)
        {
            var bytes = new byte[count];
            // A fixed seed gives the same bytes on every run, so a failure repeats.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        private static byte[] ServerBytes(PgSqlConnection connection, int oid)
        {
            // The parameter is cast to oid so that lo_get finds the overload that takes an object
            // id.
            using (var command = new PgSqlCommand("SELECT lo_get(CAST(:oid AS oid))", connection))
            {
                command.Parameters.AddWithValue("oid", oid);
                return (byte[])command.ExecuteScalar();
            }
        }

        private static byte[] ReadAll(Stream stream, int count)
        {
            var buffer = new byte[count];
            var done = 0;
            int read;
            // Stream.Read may return fewer bytes than asked for, so the loop keeps reading until
            // count bytes are in or a read returns 0. The assert then fails on a short stream.
            while (done < count && (read = stream.Read(buffer, done, count - done)) > 0)
            {
                done += read;
            }
            Assert.Equal(count, done);
            return buffer;
        }

        [Fact]
        public void WritesSeeksReadsTruncatesAndUnlinks()
        {
            var data = Bytes(150000, 1);
            using (var connection = TestServer.Open())
            {
                var transaction = connection.BeginTransaction();
                var lob = new PgSqlLargeObject(connection);
                var oid = lob.Create();
                Assert.NotEqual(0, oid);
                lob.Open();
                lob.Write(data, 0, data.Length);
                Assert.Equal(data.Length, lob.Length);
                // Writes go straight to the server in this mode, so lo_get already sees all 150000
                // bytes before Close.
                Assert.Equal(data, ServerBytes(connection, oid));

                Assert.Equal(70000, lob.Seek(70000, SeekOrigin.Begin));
                // After seeking to 70000, 150000 - 70000 = 80000 bytes remain, and they must match
                // the tail of data.
                Assert.Equal(data.Skip(70000).ToArray(), ReadAll(lob, 80000));
                // At the end of the object Read returns 0, not an exception.
                Assert.Equal(0, lob.Read(new byte[10], 0, 10));

                // Truncating to 100000 drops the last 50000 bytes, and the server copy then holds
                // only the first 100000.
                lob.SetLength(100000);
                Assert.Equal(100000, lob.Length);
                lob.Close();
                Assert.Equal(data.Take(100000).ToArray(), ServerBytes(connection, oid));

                // read back through an oid column
                using (var command = new PgSqlCommand("SELECT CAST(:oid AS oid)", connection))
                {
                    command.Parameters.AddWithValue("oid", oid);
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        var fromColumn = reader.GetPgSqlLargeObject(0);
                        // The reader is closed before the object is opened, and the object's later
                        // calls run on the same connection.
                        reader.Close();
                        Assert.Equal(oid, fromColumn.Oid);
                        fromColumn.Open();
                        Assert.Equal(data.Take(100000).ToArray(), ReadAll(fromColumn, 100000));
                        fromColumn.Close();
                        // Remove unlinks the object on the server inside the transaction, so after
                        // the commit the oid no longer exists.
                        fromColumn.Remove();
                    }
                }
                transaction.Commit();

                transaction = connection.BeginTransaction();
                var gone = new PgSqlLargeObject(connection, oid);
                // Opening the removed oid fails with a server error.
                Assert.Throws<PgSqlException>(() => gone.Open());
                transaction.Rollback();
            }
        }

        [Fact]
        public void CachedModeWritesBackOnClose()
        {
            var data = Bytes(70000, 2);
            using (var connection = TestServer.Open())
            {
                var transaction = connection.BeginTransaction();
                // A non-cached object creates the oid. The second object opens that oid with true
                // as the third argument, which is cached mode.
                var oid = new PgSqlLargeObject(connection).Create();
                var lob = new PgSqlLargeObject(connection, oid, true);
                lob.Open();
                lob.Write(data, 0, data.Length);
                lob.Seek(10, SeekOrigin.Begin);
                lob.Write(new byte[] { 1, 2, 3 }, 0, 3);
                lob.SetLength(60000);
                Assert.Equal(60000, lob.Length);
                // In cached mode the write, the overwrite at offset 10 and the truncate have not
                // reached the server yet, so lo_get still returns the empty object that Create
                // made.
                Assert.Empty(ServerBytes(connection, oid));
                lob.Close();

                // The expected result is the first 60000 seeded bytes with positions 10, 11 and 12
                // replaced by 1, 2 and 3. This matches the order of the calls: write everything,
                // seek to 10, write three bytes, then cut to 60000.
                var expected = data.Take(60000).ToArray();
                expected[10] = 1;
                expected[11] = 2;
                expected[12] = 3;
                Assert.Equal(expected, ServerBytes(connection, oid));

                lob = new PgSqlLargeObject(connection, oid, true);
                lob.Open();
                Assert.Equal(expected, ReadAll(lob, 60000));
                lob.Close();
                lob.Remove();
                transaction.Commit();
            }
        }
    }
}
