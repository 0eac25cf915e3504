/*
 * Unit tests of Garrovia.Rdm pieces that run without any engine process. They cover how connection
 * strings are parsed and checked and what error a command on an unopened connection raises. They
 * also check that decimal, date and time conversions round-trip, how CachedTextReader replays,
 * that a connection can be disposed, and how a parameter's RdmType follows its value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Garrovia.Rdm;
using Garrovia.Rdm.Util;
using Xunit;

namespace HTServer.Tests
{
    public class GarroviaRdmTests
    {
        /// <summary>
        /// Keys are matched regardless of case and inner spaces, and the builder writes back only
        /// the canonical key.
        /// </summary>
        [Theory]
        [InlineData("hostname=h1", "Host=h1")]
        [InlineData("host name=h1", "Host=h1")]
        [InlineData("TIMEOUT=5", "LockTimeout=5")]
        [InlineData("datesep=/", "DateSeparator=/")]
        public void ConnectionStringAliasLandsOnItsKey(string given, string canonical)
        {
            Assert.Equal(canonical, new RdmConnectionStringBuilder(given).ConnectionString);
        }

        /// <summary>
        /// An invalid value is refused when the builder is constructed, not when the connection
        /// opens.
        /// </summary>
        [Theory]
        [InlineData("OpenMode=q")]
        [InlineData("DateSeparator=.")]
        public void ConnectionStringRefusesInvalidValue(string given)
        {
            Assert.Throws<ArgumentException>(() => new RdmConnectionStringBuilder(given));
        }

        /// <summary>
        /// A command on a connection that was never opened must raise state 08003 with the mapped
        /// message.
        /// </summary>
        [Fact]
        public void ErrorCodeBecomesExceptionWithStateAndTextOfTable()
        {
            var command = new RdmCommand("select 1", new RdmConnection());

            var e = Assert.Throws<RdmException>(() => command.ExecuteNonQuery());

            Assert.Equal("08003", e.SqlState);
            Assert.Equal("connection is not open", e.Message);
        }

        [Fact]
        public void NegativeDecimalWithScaleRoundTripsThroughBcd()
        {
            decimal value = -12345.678m;

            decimal back = DecimalConverter.BcdToDecimal(DecimalConverter.DecimalToBcd(value));

            // Comparing the invariant text checks both the sign and the three-digit scale, which a
            // numeric comparison of equal values would not reveal.
            Assert.Equal("-12345.678", back.ToString(CultureInfo.InvariantCulture));
        }

        [Fact]
        public void DateAndTimeRoundTripThroughEngineForm()
        {
            var date = new DateTime(2024, 2, 29);
            // The time carries 123 ms, so the engine form must keep milliseconds.
            var time = new DateTime(1, 1, 1, 13, 45, 30, 123);

            Assert.Equal(date, DateTimeConverter.DateFromRDate(DateTimeConverter.RDateFromDate(date)));
            Assert.Equal(time, DateTimeConverter.TimeFromRTime(DateTimeConverter.RTimeFromTime(time)));
        }

        [Fact]
        public void CachedTextReaderReadsAgainFromPassedPosition()
        {
            var reader = new CachedTextReader(new StringReader("abcdef"));
            var buffer = new char[4];
            // Reading 4 chars consumes "abcd" from the underlying reader and keeps them cached.
            reader.Read(buffer, 0, 4);

            // Moving back to position 1 must replay the cached "bcd" before reading the rest from
            // the source.
            reader.Position = 1;

            Assert.Equal("bcdef", reader.ReadToEnd());
        }

        [Fact]
        public void CachedTextReaderReadLineGivesNullAtEnd()
        {
            var reader = new CachedTextReader(new StringReader("a\n\nb"));

            Assert.Equal("a", reader.ReadLine());
            // An empty line yields "", while null is returned only past the end.
            Assert.Equal("", reader.ReadLine());
            Assert.Equal("b", reader.ReadLine());
            Assert.Null(reader.ReadLine());
        }

        [Fact]
        public void ConnectionDisposesAfterItsCommandMovedAway()
        {
            var connection = new RdmConnection();
            var command = connection.CreateCommand();
            command.Connection = new RdmConnection();

            // Task.Run with a 10-second Wait turns a hang in Dispose into a failed assertion, so
            // the test run is not blocked.
            Assert.True(Task.Run(() => connection.Dispose()).Wait(10000));
        }

        /// <summary>
        /// Each value's type chooses the inferred RdmType. A byte widens to Int16, and a ulong maps
        /// to Decimal because its range exceeds Int64.
        /// </summary>
        [Theory]
        [InlineData("text", RdmType.String)]
        [InlineData((byte)7, RdmType.Int16)]
        [InlineData(7, RdmType.Int32)]
        [InlineData(7L, RdmType.Int64)]
        [InlineData(7UL, RdmType.Decimal)]
        [InlineData(true, RdmType.Boolean)]
        [InlineData(2.5, RdmType.Double)]
        public void ParameterTypeFollowsValue(object value, RdmType expected)
        {
            Assert.Equal(expected, new RdmParameter("p", value).RdmType);
        }

        /// <summary>
        /// A type given in the constructor must survive a later Value assignment, not be
        /// re-inferred from the string.
        /// </summary>
        [Fact]
        public void ParameterTypeSetExplicitlyIsKeptForNewValue()
        {
            var parameter = new RdmParameter("p", RdmType.Clob);

            parameter.Value = "text";

            Assert.Equal(RdmType.Clob, parameter.RdmType);
        }
    }
}
