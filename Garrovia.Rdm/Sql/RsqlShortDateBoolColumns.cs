/*
 * Three RsqlColumn subclasses each wrap one value (a short, an int date value or a bool) and
 * convert it on request through the As... overrides. Each constructor only stores the value, and
 * every conversion is worked out from it again on each call.
 */
using System;
using System.Text;
using Garrovia.Rdm.Util;
using System.Globalization;

namespace Garrovia.Rdm.Sql
{
    public class RsqlShortColumn : RsqlColumn
    {
        private short data;

        public RsqlShortColumn(short data)
        {
            this.data = data;
        }
        public override string AsString()
        {
            // Formatting uses the current thread culture, so the text can differ between machines
            // with different culture settings.
            return data.ToString(CultureInfo.CurrentCulture);
        }
        public override char AsChar()
        {
            return (char)data;
        }
        public override byte[] AsBytes()
        {
            // Returns two bytes in the machine's byte order; on a little-endian machine 258 gives
            // { 2, 1 }.
            return BitConverter.GetBytes(data);
        }
        public override bool AsBoolean()
        {
            // Any nonzero value, negative ones included, counts as true.
            return (data == 0) ? false : true;
        }
        public override sbyte AsSByte()
        {
            // In an unchecked context only the low byte is kept: 300 (0x012C) becomes 44.
            return (sbyte)data;
        }
        public override short AsInt16()
        {
            return data;
        }
        public override int AsInt32()
        {
            return data;
        }
        public override long AsInt64()
        {
            return data;
        }
        /// <summary>
        /// Widening to float, double or decimal is exact for every short value.
        /// </summary>
        public override float AsSingle()
        {
            return data;
        }
        public override double AsDouble()
        {
            return data;
        }
        public override decimal AsDecimal()
        {
            return new decimal(data);
        }
    }

    public class RsqlDateColumn : RsqlColumn
    {
        private int date;

        public RsqlDateColumn(int date)
        {
            this.date = date;
        }
        public override string AsString()
        {
            // Converts the stored int through AsDate, then formats it with the current culture's
            // default DateTime pattern.
            return AsDate().ToString();
        }
        public override byte[] AsBytes()
        {
            // Gives the four bytes of the raw stored int in machine byte order, not of the
            // converted date.
            return BitConverter.GetBytes(date);
        }
        public override int AsInt32()
        {
            return date;
        }
        public override long AsInt64()
        {
            return date;
        }
        public override DateTime AsDate()
        {
            return DateTimeConverter.DateFromRDate(date);
        }
        public override DateTime AsTimestamp()
        {
            // Passes the raw stored int along with 0 as the second argument.
            return DateTimeConverter.TimestampFromRTimestamp(date, 0);
        }
    }

    public class RsqlBoolColumn : RsqlColumn
    {
        private bool data;

        public RsqlBoolColumn(bool data)
        {
            this.data = data;
        }

        public override string AsString()
        {
            // Gives "True" or "False".
            return data.ToString();
        }
        public override byte[] AsBytes()
        {
            // A one-byte array holding 1 or 0, taken from AsSByte so that both conversions agree.
            byte[] tmp = new byte[1];
            tmp[0] = (byte)AsSByte();
            return tmp;
        }
        public override bool AsBoolean()
        {
            return data;
        }
        public override sbyte AsSByte()
        {
            return data ? (sbyte)1 : (sbyte)0;
        }
        public override short AsInt16()
        {
            return data ? (short)1 : (short)0;
        }
        public override int AsInt32()
        {
            return data ? 1 : 0;
        }
        public override long AsInt64()
        {
            return data ? (long)1 : (long)0;
        }
        public override float AsSingle()
        {
            return data ? 1.0f : 0.0f;
        }
        public override double AsDouble()
        {
            return data ? 1.0 : 0.0;
        }
        public override decimal AsDecimal()
        {
            return data ? new decimal(1) : new decimal(0);
        }
    }
}
