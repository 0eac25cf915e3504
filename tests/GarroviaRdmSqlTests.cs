/*
 * Drives lower layers of Garrovia.Rdm directly. A hand-fed socket exercises the RPC reader,
 * in-process engine calls test the Rsql classes, and clob storage is checked over both connection
 * kinds. Open chooses between an in-process engine in a new folder and the shared server from
 * EngineFixture over TCP. The caller disposes the connection it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Garrovia.Rdm;
using Garrovia.Rdm.Sql;
using Garrovia.Rdm.Util;
using Xunit;

namespace HTServer.Tests
{
    /// <summary>Garrovia.Rdm's wire and engine calls, through their edge cases.</summary>
    public class GarroviaRdmSqlTests : IClassFixture<EngineFixture>
    {
        private readonly Host engine;

        public GarroviaRdmSqlTests(EngineFixture fixture)
        {
            engine = fixture.Engine;
        }

        private RdmConnection Open(bool local)
        {
            var connection = new RdmConnection(local ? "Host=local;DocumentRoot=" + Host.NewFolder() + ";Database=rdm"
                                                     : "Database=rdm;Port=" + engine.Port);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A background thread serves a fixed byte sequence one byte at a time, so RPC has to
        /// assemble each value across many partial socket reads.
        /// </summary>
        [Fact]
        public void ValuesArrivingOneByteAtATimeAreReadWhole()
        {
            var guid = Guid.Parse("00112233-4455-6677-8899-aabbccddeeff");
            // The layout is a GUID whose 16 bytes follow its text order, then a BCD decimal, a
            // float and a double reversed from BitConverter's machine order, then a four-byte
            // length of 3 followed by three bytes.
            var wire = new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff }
                .Concat(DecimalConverter.DecimalToBcd(-1234.567m))
                .Concat(BitConverter.GetBytes(2.5f).Reverse()).Concat(BitConverter.GetBytes(-0.125).Reverse())
                .Concat(new byte[] { 0, 0, 0, 3, 7, 8, 9 }).ToArray();
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
            // client.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var sender = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    // NoDelay and the 5 ms pause make each byte go out on its own, not joined into
                    // larger segments.
                    client.NoDelay = true;
                    try
                    {
                        foreach (var b in wire)
                        {
                            client.GetStream().Write(new[] { b }, 0, 1);
                            Thread.Sleep(5);
                        }
                    }
                    catch (IOException)
                    {
                        // The reader gave up early; its assertion tells why.
                    }
                }
            });
            sender.Start();
            using (var rpc = new RPC(new RdmHostInfo("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port)))
            {
                // The reads must come in the same order as the wire layout above, because each one
                // consumes its bytes from the stream.
                Assert.Equal(guid, rpc.ReadGuid());
                Assert.Equal(-1234.567m, rpc.ReadDecimal());
                Assert.Equal(2.5f, rpc.ReadSingle());
                Assert.Equal(-0.125, rpc.ReadDouble());
                var bytes = new byte[8];
                // The length prefix says 3, so ReadBytes fills only the first 3 of the 8-byte
                // buffer and returns 3.
                Assert.Equal(3, rpc.ReadBytes(bytes));
                Assert.Equal(new byte[] { 7, 8, 9 }, bytes.Take(3));
            }
            // Join runs after RPC is disposed, so the sender has finished or hit its IOException
            // before the listener stops.
            sender.Join();
            listener.Stop();
        }

        /// <summary>
        /// GetRsqlError must turn errSYNTAX into SqlState 42000 and its message text.
        /// </summary>
        [Fact]
        public void LocalEngineErrorTextIsCopiedAndLeftToTheLibrary()
        {
            using (var rsql = new RsqlLocal(null, "s", RdmTfsType.TfsTypeUnspecified, null))
            {
                var error = rsql.GetRsqlError(RsqlErrorCode.errSYNTAX);
                Assert.Equal("42000", error.SqlState);
                Assert.Equal("syntax error", error.ErrMessage);
            }
        }

        /// <summary>
        /// A cap of 0 or of a negative number must mean that the whole stream is read, here three
        /// chars and two bytes.
        /// </summary>
        [Fact]
        public void StreamParametersWithoutCapReadTheWholeValue()
        {
            using (var rsql = new RsqlLocal(null, "s", RdmTfsType.TfsTypeUnspecified, null))
            {
                var statement = rsql.CreateStatement();
                Assert.Equal("abc", new RsqlClobParameter(statement, "c", new StringReader("abc"), 0).AsString());
                Assert.Equal("abc", new RsqlClobParameter(statement, "c", new StringReader("abc"), -2).AsString());
                Assert.Equal(new byte[] { 1, 2 }, new RsqlBlobParameter(statement, "b", new MemoryStream(new byte[] { 1, 2 }), 0).AsBytes());
                // The statement is freed before the RsqlLocal that created it is disposed.
                statement.Free();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClobWithSurrogatePairOnPieceBoundaryIsStoredWhole(bool local)
        {
            // 1023 'a' chars followed by U+1F600, a surrogate pair in UTF-16, put the high
            // surrogate at index 1023 and the low one at 1024. The pair therefore straddles a
            // 1024-char boundary, and the string is 1026 chars long.
            var text = new string('a', 1023) + "\U0001F600z";
            using (var connection = Open(local))
            {
                new RdmCommand("drop table if exists cl", connection).ExecuteNonQuery();
                new RdmCommand("create table cl (c clob)", connection).ExecuteNonQuery();
                var insert = new RdmCommand("insert into cl values (:c)", connection);
                insert.Parameters.Add(new RdmParameter("c", RdmType.Clob) { Value = text });
                insert.ExecuteNonQuery();
                // Reading the clob back must give the identical string, with the pair intact.
                Assert.Equal(text, new RdmCommand("select c from cl", connection).ExecuteScalar());
            }
        }

        /// <summary>
        /// ChangeDatabase to a database that doesn't exist must throw RdmException, here over TCP
        /// only.
        /// </summary>
        [Fact]
        public void DatabaseThatDoesNotOpenRaisesItsError()
        {
            using (var connection = Open(false))
            {
                Assert.Throws<RdmException>(() => connection.ChangeDatabase("missing/rdm"));
            }
        }
    }
}
