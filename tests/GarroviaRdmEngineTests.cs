/*
 * Runs the Garrovia.Rdm ADO.NET classes end to end against one engine server process, which
 * EngineFixture starts once and every test in the class shares. Most tests call Open to get a
 * connection to the "rdm" database with a freshly dropped and recreated two-column table. They
 * then run SQL through Execute and Scalar, and each of those disposes its command before it
 * returns. All tests share one server and one database, so each test uses its own table name and
 * its rows stay apart from those of the others.
 */
using System;
using System.Data;
using System.Linq;
using Garrovia.Rdm;
using Xunit;

namespace HTServer.Tests
{
    /// <summary>
    /// xUnit creates one instance for each test class that asks for it and disposes it after that
    /// class's last test, so the engine process lives for the whole class.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        public readonly Host Engine = Host.Engine();

        public void Dispose()
        {
            // Kills the server process if it is still running and waits for it to end.
            Engine.Dispose();
        }
    }

    /// <summary>Garrovia.Rdm as a caller uses it, against the engine stand-in.</summary>
    public class GarroviaRdmEngineTests : IClassFixture<EngineFixture>
    {
        private readonly Host engine;

        /// <summary>
        /// The fixture is the shared one, so every test here talks to the same server and port.
        /// </summary>
        public GarroviaRdmEngineTests(EngineFixture fixture)
        {
            engine = fixture.Engine;
        }

        /// <summary>
        /// Drops and recreates the named table, so each test starts with no rows in an (id integer
        /// primary key, s varchar(40)) table. The caller owns the returned connection and must
        /// dispose it.
        /// </summary>
        private RdmConnection Open(string table)
        {
            var connection = engine.Open("rdm");
            Execute(connection, "drop table if exists " + table);
            Execute(connection, "create table " + table + " (id integer primary key, s varchar(40))");
            return connection;
        }

        /// <summary>
        /// Returns the count reported by ExecuteNonQuery. The command is disposed before the result
        /// reaches the caller.
        /// </summary>
        private static int Execute(RdmConnection connection, string sql)
        {
            using (var command = new RdmCommand(sql, connection))
                return command.ExecuteNonQuery();
        }

        private static object Scalar(RdmConnection connection, string sql)
        {
            using (var command = new RdmCommand(sql, connection))
                return command.ExecuteScalar();
        }

        /// <summary>
        /// Runs twice: false connects over TCP to the shared server's port, and true runs the
        /// engine in-process against its own new folder.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EachParameterTypeReadsBackAsWritten(bool local)
        {
            // With local set, DocumentRoot is a newly created empty folder, so that run never sees
            // tables made over TCP. Without it, only the database and the fixture's port pick the
            // server.
            var connection = new RdmConnection(local ? "Host=local;DocumentRoot=" + Host.NewFolder() + ";Database=rdm"
                                                     : "Database=rdm;Port=" + engine.Port);
            connection.Open();
            using (connection)
            {
                Execute(connection, "drop table if exists t");
                // One column for each RdmType under test, in the same order as the values, types
                // and names arrays below.
                Execute(connection, "create table t (id integer primary key, s varchar(40), ws wvarchar(40), ti tinyint, si smallint, " +
                    "i integer, bi bigint, b boolean, d double, f real, m decimal(12,3), dt date, tm time, ts timestamp, g guid, " +
                    "bin varbinary(64), bl blob, cl clob)");
                // The 250 milliseconds make the timestamp column prove that sub-second precision
                // survives the round trip.
                var ts = new DateTime(2024, 2, 29, 13, 45, 30, 250);
                var guid = Guid.Parse("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");
                // 3000 bytes of x*7 truncated to a byte, for example x=37 gives 259, which wraps
                // to 3. Because 7 is odd, the pattern repeats only every 256 bytes.
                var blob = Enumerable.Range(0, 3000).Select(x => (byte)(x * 7)).ToArray();
                // Each repeat is 8 chars, including an umlaut, a sharp s and the euro sign, so the
                // clob holds 2400 non-ASCII-bearing chars.
                var clob = string.Concat(Enumerable.Repeat("Grüße \u20ac ", 300));
                // values, types and names are parallel arrays indexed by column position, so an
                // edit to one must be made to all three.
                var values = new object[] { 1, "hello", "blåbær", (sbyte)-5, (short)-1234, 123456789, 1234567890123456789L, true,
                    3.141592653589793, 2.5f, -1234.567m, ts.Date, ts.TimeOfDay, ts, guid, new byte[] { 1, 2, 0, 255 }, blob, clob };
                var types = new[] { RdmType.Int32, RdmType.AnsiString, RdmType.String, RdmType.SByte, RdmType.Int16, RdmType.Int32,
                    RdmType.Int64, RdmType.Boolean, RdmType.Double, RdmType.Single, RdmType.Decimal, RdmType.Date, RdmType.Time,
                    RdmType.Timestamp, RdmType.Guid, RdmType.Binary, RdmType.Blob, RdmType.Clob };
                var names = "id s ws ti si i bi b d f m dt tm ts g bin bl cl".Split(' ');
                // The join yields "insert into t values (:id, :s, ..., :cl)": the literal supplies
                // the first colon and the separator supplies the rest.
                using (var insert = new RdmCommand("insert into t values (:" + string.Join(", :", names) + ")", connection))
                {
                    // Each parameter gets its RdmType explicitly, so type inference from the value
                    // plays no part in this test.
                    for (int i = 0; i < names.Length; i++)
                        insert.Parameters.Add(new RdmParameter(names[i], types[i]) { Value = values[i] });
                    Assert.Equal(1, insert.ExecuteNonQuery());
                }

                using (var command = new RdmCommand("select " + string.Join(", ", names) + " from t", connection))
                using (var reader = command.ExecuteReader())
                {
                    // Columns are read by ordinal in the select's order, which matches names.
                    Assert.True(reader.Read());
                    Assert.Equal("hello", reader.GetString(1));
                    Assert.Equal("blåbær", reader.GetString(2));
                    // GetValue is boxed, so Assert.Equal compares with object equality, and a
                    // boxed short -5 would not equal the sbyte. The tinyint must come back as
                    // sbyte.
                    Assert.Equal((sbyte)-5, reader.GetValue(3));
                    Assert.Equal((short)-1234, reader.GetInt16(4));
                    Assert.Equal(123456789, reader.GetInt32(5));
                    Assert.Equal(1234567890123456789L, reader.GetInt64(6));
                    Assert.True(reader.GetBoolean(7));
                    Assert.Equal(3.141592653589793, reader.GetDouble(8));
                    Assert.Equal(2.5f, reader.GetFloat(9));
                    Assert.Equal(-1234.567m, reader.GetDecimal(10));
                    Assert.Equal(ts.Date, reader.GetDateTime(11));
                    // The time column comes back as a DateTime. Only its time of day is compared,
                    // so whatever date part the reader gives is ignored.
                    Assert.Equal(ts.TimeOfDay, reader.GetDateTime(12).TimeOfDay);
                    Assert.Equal(ts, reader.GetDateTime(13));
                    Assert.Equal(guid, reader.GetGuid(14));
                    Assert.Equal(new byte[] { 1, 2, 0, 255 }, (byte[])reader.GetValue(15));
                    var read = new byte[blob.Length];
                    // GetBytes returns the number of bytes copied. Asking for all 3000 from offset
                    // 0 in one call checks that the whole blob arrives at once.
                    Assert.Equal(blob.Length, reader.GetBytes(16, 0, read, 0, read.Length));
                    Assert.Equal(blob, read);
                    Assert.Equal(clob, reader.GetString(17));
                    // Exactly one row was inserted, so a second Read must find nothing.
                    Assert.False(reader.Read());
                }
                Assert.Equal(1, Execute(connection, "update t set s = 'x'"));
                // Convert.ToInt64 accepts whichever integer type count(*) comes back as.
                Assert.Equal(1L, Convert.ToInt64(Scalar(connection, "select count(*) from t where s = 'x'")));
            }
        }

        /// <summary>
        /// No command is given the transaction object, so the test relies on the transaction
        /// applying to the whole connection. Row 1 is committed, row 2 is rolled back, and row 3's
        /// transaction is disposed without Commit and must be undone. Only "kept" may remain.
        /// </summary>
        [Fact]
        public void TransactionCommitsOrRollsBack()
        {
            using (var connection = Open("tr"))
            {
                var transaction = connection.BeginTransaction();
                Execute(connection, "insert into tr values (1, 'kept')");
                transaction.Commit();
                transaction = connection.BeginTransaction();
                Execute(connection, "insert into tr values (2, 'dropped')");
                transaction.Rollback();
                // Disposing the transaction without calling Commit must discard the insert inside
                // it.
                using (connection.BeginTransaction())
                    Execute(connection, "insert into tr values (3, 'left uncommitted')");
                Assert.Equal("kept", Scalar(connection, "select s from tr"));
                Assert.Equal(1L, Convert.ToInt64(Scalar(connection, "select count(*) from tr")));
            }
        }

        /// <summary>
        /// CommandBehavior.KeyInfo must still deliver the rows, not only the key metadata.
        /// </summary>
        [Fact]
        public void KeyInfoReaderReturnsTheRows()
        {
            using (var connection = Open("ki"))
            {
                Execute(connection, "insert into ki values (1, 'one')");
                using (var command = new RdmCommand("select id, s from ki", connection))
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("one", reader.GetString(1));
                }
            }
        }

        /// <summary>
        /// A SQL null must read as DBNull.Value through GetValues, GetValue and the name indexer
        /// alike.
        /// </summary>
        [Fact]
        public void NullColumnReadsAsDBNull()
        {
            using (var connection = Open("nu"))
            {
                Execute(connection, "insert into nu values (1, null)");
                using (var command = new RdmCommand("select id, s from nu", connection))
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The array is sized to the two selected columns, so GetValues fills it
                    // completely.
                    var values = new object[2];
                    reader.GetValues(values);
                    Assert.Equal(DBNull.Value, values[1]);
                    Assert.Equal(DBNull.Value, reader.GetValue(1));
                    Assert.Equal(DBNull.Value, reader["s"]);
                }
            }
        }

        [Fact]
        public void LobColumnsLoadIntoDataTable()
        {
            // This test uses engine.Open directly because its table layout differs from the one
            // Open creates.
            using (var connection = engine.Open("rdm"))
            {
                Execute(connection, "drop table if exists lob");
                Execute(connection, "create table lob (id integer primary key, cl clob, bl blob)");
                // x'0102' is a hex literal, so the blob holds the two bytes 1 and 2.
                Execute(connection, "insert into lob values (1, 'text', x'0102')");
                var table = new DataTable();
                // DataTable.Load builds the columns from the reader's schema, so the clob must
                // arrive as a string and the blob as byte[].
                using (var command = new RdmCommand("select cl, bl from lob", connection))
                    table.Load(command.ExecuteReader());
                Assert.Equal("text", table.Rows[0]["cl"]);
                Assert.Equal(new byte[] { 1, 2 }, (byte[])table.Rows[0]["bl"]);
            }
        }

        /// <summary>
        /// Disposing a command must close any reader it produced that is still open.
        /// </summary>
        [Fact]
        public void DisposingCommandClosesItsReader()
        {
            using (var connection = Open("dc"))
            {
                var command = new RdmCommand("select id from dc", connection);
                var reader = command.ExecuteReader();
                command.Dispose();
                Assert.True(reader.IsClosed);
            }
        }

        [Fact]
        public void GetSchemaListsTheTableAndItsColumns()
        {
            using (var connection = Open("sch"))
            {
                Assert.Contains(connection.GetSchema("Tables").Rows.Cast<DataRow>(), r => (string)r["TableName"] == "sch");
                // The restriction array holds null in the first slot and the table name in the
                // second. The columns must come back in declared order.
                var columns = connection.GetSchema("Columns", new[] { null, "sch" }).Rows.Cast<DataRow>();
                Assert.Equal(new[] { "id", "s" }, columns.Select(r => (string)r["ColumnName"]));
            }
        }

        /// <summary>
        /// Fill loads the existing row, and Update then runs InsertCommand for the added row, with
        /// SourceColumn mapping each parameter to a DataTable column. RowUpdated must fire exactly
        /// once for that one row.
        /// </summary>
        [Fact]
        public void DataAdapterFillsAndInsertsWithRowUpdated()
        {
            using (var connection = Open("ad"))
            {
                Execute(connection, "insert into ad values (1, 'one')");
                var adapter = (RdmDataAdapter)RdmProviderFactory.Instance.CreateDataAdapter();
                adapter.SelectCommand = new RdmCommand("select id, s from ad", connection);
                var table = new DataTable();
                // Fill accepts changes by default, so row 1 is Unchanged and Update skips it.
                adapter.Fill(table);
                Assert.Equal("one", table.Rows[0]["s"]);

                adapter.InsertCommand = new RdmCommand("insert into ad (id, s) values (:id, :s)", connection);
                adapter.InsertCommand.Parameters.Add(new RdmParameter("id", RdmType.Int32) { SourceColumn = "id" });
                adapter.InsertCommand.Parameters.Add(new RdmParameter("s", RdmType.String) { SourceColumn = "s" });
                int updated = 0;
                adapter.RowUpdated += (sender, e) => updated++;
                // Rows.Add leaves the new row Added, which makes it the only row Update sends,
                // hence the count of 1.
                table.Rows.Add(2, "two");
                Assert.Equal(1, adapter.Update(table));
                Assert.Equal(1, updated);
                Assert.Equal("two", Scalar(connection, "select s from ad where id = 2"));
            }
        }

        /// <summary>
        /// A misspelled keyword must raise RdmException with SqlState 42000, and the same
        /// connection must still run the next query.
        /// </summary>
        [Fact]
        public void SyntaxErrorRaisesItsSqlStateAndTheConnectionGoesOn()
        {
            using (var connection = Open("se"))
            {
                var error = Assert.Throws<RdmException>(() => Execute(connection, "selec * from se"));
                Assert.Equal("42000", error.SqlState);
                Assert.Equal(0L, Convert.ToInt64(Scalar(connection, "select count(*) from se")));
            }
        }
    }
}
