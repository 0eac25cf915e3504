using System;
using System.Globalization;
using System.IO;
using System.Text;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
	/// <summary>
	/// Parameter whose text comes from a TextReader that is consumed as it is read, so each As*
	/// call and SendDataAtExec continue from where the previous read stopped.
	/// </summary>
	public class RsqlClobParameter : RsqlParameter
	{
		public
		RsqlClobParameter(RsqlStatement stmt, string parameterName, TextReader stream) : base(stmt, parameterName)
		{
			this.AssignMethod = new AssignMethod(stmt.AssignClobParam);
			this.stream = stream;
			// -1 means no overall length limit on what is read from the stream.
			this.maxlen = -1;
		}

		/// <summary>
		/// A max greater than zero caps the total characters read from the stream across all calls.
		/// </summary>
		public
		RsqlClobParameter(RsqlStatement stmt, string parameterName, TextReader stream, long max) : base(stmt, parameterName)
		{
			this.AssignMethod = new AssignMethod(stmt.AssignClobParam);
			this.stream = stream;
			this.maxlen = max;
		}

		public override string AsString()
		{
			// Each call consumes the reader, so a second call returns only what remains. getChars
			// applies the max given to the constructor itself.
			return new string(this.getChars(-1));
		}

		public override byte[] AsBytes()
		{
			return BinaryConverter.ConvertFrom((this.getChars(-1)));
		}

		public override bool AsBoolean()
		{
			return bool.Parse(this.AsString());
		}

		public override sbyte AsSByte()
		{
			return sbyte.Parse(this.AsString(), CultureInfo.CurrentCulture);
		}

		public override short AsInt16()
		{
			return short.Parse(this.AsString(), CultureInfo.CurrentCulture);
		}

		public override int AsInt32()
		{
			return int.Parse(this.AsString(), CultureInfo.CurrentCulture);
		}

		public override long AsInt64()
		{
			return long.Parse(this.AsString(), CultureInfo.CurrentCulture);
		}

		public override float AsSingle()
		{
			return float.Parse(this.AsString(), CultureInfo.CurrentCulture);
		}

		public override double AsDouble()
		{
			return double.Parse(this.AsString(), CultureInfo.CurrentCulture);
		}

		public override int AsDate()
		{
			return DateTimeConverter.RDateFromDate(DateTime.Parse(this.AsString(), CultureInfo.CurrentCulture));
		}

		public override int AsTime()
		{
			return DateTimeConverter.RTimeFromTime(DateTime.Parse(this.AsString(), CultureInfo.CurrentCulture));
		}

		public override TimestampVal AsTimestamp()
		{
			return DateTimeConverter.RTimestampFromTimestamp(DateTime.Parse(this.AsString(), CultureInfo.CurrentCulture));
		}

		public override Guid AsGuid()
		{
			return new Guid(this.AsString());
		}

		public override decimal AsDecimal()
		{
			return decimal.Parse(this.AsString(), CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Sends the text in pieces of at most 1024 characters, each as UTF-8 without a byte order
		/// mark, and ends with a tCLOB-free NULL marker.
		/// </summary>
		public override void SendDataAtExec(RsqlStatement stmt)
		{
			Encoder e = new UTF8Encoding(false, false).GetEncoder();
			char[] chars;
			do
			{
				chars = this.getChars(1024);
				if (chars.Length == 0) break;
				// Encoding each piece separately keeps memory bounded by the piece size, not by
				// the whole text. The encoder keeps a high surrogate that ends a piece for the next
				// one, so a pair split by the piece boundary is still encoded as one character.
				byte[] bytes = new byte[e.GetByteCount(chars, 0, chars.Length, false)];
				e.GetBytes(chars, 0, chars.Length, bytes, 0, false);
				stmt.PutData(SqlType.tCLOB, bytes);
			} while (true);
			// Sent even when the stream was empty, so the server always receives an end marker.
			stmt.PutData(SqlType.tNULL, new byte[] { 0 });
		}

		// Convenience Methods
		private char[] getChars(long max)
		{
			StringWriter sw = new StringWriter(CultureInfo.CurrentCulture);
			int cbuf = 100;
			char[] buffer = new char[cbuf];
			int rlen;
			long tr = 0;
			while (tr != max)
			{
				if (max != -1 && (max - tr) < cbuf)
					cbuf = (int)(max - tr);

				// read accumulates across calls, so this bounds the total, while tr bounds only
				// this call.
				if (maxlen > 0 && (maxlen - read) < cbuf)
					cbuf = (int)(maxlen - read);

				if (cbuf == 0)
					break;

				rlen = stream.Read(buffer, 0, cbuf);

				// A zero-length read means end of stream, which ends the loop even when max is -1.
				if (rlen == 0)
					break;

				sw.Write(buffer, 0, rlen);
				this.read += rlen;
				tr += rlen;
			}
			return sw.ToString().ToCharArray();
		}

		// Members
		private long read;
		private long maxlen;
		private TextReader stream;
	}
}
