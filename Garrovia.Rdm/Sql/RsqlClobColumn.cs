/*
 * Reads a character large object column in pieces through the owning row's RsqlGetColumnClob
 * instead of holding the text in memory. GetChars checks its arguments and clips the request to
 * the maximum field size when that size is positive. It then asks the row for one character more
 * than requested, so that a trailing zero terminator can be dropped. AsChars calls GetChars for
 * 1024 characters at a time from a stored offset until a call returns nothing. Every conversion
 * except AsChar parses the result of AsString, which is built by AsChars.
 */
using System;

namespace Garrovia.Rdm.Sql
{
	/// <summary>
	/// Summary description for RsqlClobColumn.
	/// </summary>
	public class RsqlClobColumn : RsqlColumn
	{
		private RsqlRow myRow;
		private ushort myColumn;
		/// <summary>
		/// Maximum field size; zero or less means GetChars does not clip requests.
		/// </summary>
		private int myMaximum;
		/// <summary>
		/// Position of the next character AsChars asks for; it starts at 0 and AsChars moves it
		/// forward by each count read.
		/// </summary>
		private UInt32 myOffset;

		public RsqlClobColumn(RsqlRow row, UInt16 col, int max)
		{
			myRow = row;
			myColumn = col;
			myMaximum = max;
			myOffset = 0;
		}

		public override string AsString()
		{
			return new string(AsChars());
		}

		public override char AsChar()
		{
			char[] buff = new char[1];
			// Reads from offset 0 whatever myOffset holds; an empty value gives
			// InvalidCastException.
			if (GetChars(0, buff, 0, 1) < 1)
			{
				throw new InvalidCastException();
			}
			return buff[0];
		}

		public override char[] AsChars()
		{
			char[] buff = new char[0];
			char[] temp = new char[1024];

			while (true)
			{
				long count = GetChars(myOffset, temp, 0, temp.Length);
				if (count == 0)
				{
					break;
				}
				// Grows the result by copying into a new array on each pass; if the row returns
				// full pieces, 2500 characters arrive as 1024, 1024 and 452, and then a count of 0
				// ends the loop.
				char[] newBuff = new char[buff.Length + count];
				Array.Copy(buff, newBuff, buff.Length);
				Array.Copy(temp, 0, newBuff, buff.Length, count);
				buff = newBuff;
				myOffset += (uint)count;
			}
			return buff;
		}

		public override Int16 AsInt16()
		{
			return Int16.Parse(AsString(), System.Globalization.CultureInfo.CurrentCulture);
		}

		public override int AsInt32()
		{
			return Int32.Parse(AsString(), System.Globalization.CultureInfo.CurrentCulture);
		}

		public override Int64 AsInt64()
		{
			return Int64.Parse(AsString(), System.Globalization.CultureInfo.CurrentCulture);
		}

		public override Single AsSingle()
		{
			return Single.Parse(AsString(), System.Globalization.CultureInfo.CurrentCulture);
		}

		public override Double AsDouble()
		{
			return Double.Parse(AsString(), System.Globalization.CultureInfo.CurrentCulture);
		}

		public override Guid AsGuid()
		{
			return new Guid(AsString());
		}

		public override decimal AsDecimal()
		{
			return Decimal.Parse(AsString(), System.Globalization.CultureInfo.CurrentCulture);
		}

		public override long GetChars(long offset, char[] buffer, int bufferOffset, int length)
		{
			if (buffer == null)
			{
				throw new ArgumentNullException("buffer", "Invalid null buffer");
			}
			if (offset < 0)
			{
				throw new ArgumentException("Invalid offset supplied", "offset");
			}
			// The destination range must fit inside buffer; the negative length check comes after
			// this one.
			if (bufferOffset < 0 || (bufferOffset + length) > buffer.Length)
			{
				throw new ArgumentOutOfRangeException("bufferOffset", "invalid range");
			}
			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("length", "invalid negative length");
			}
			if (myMaximum > 0)
			{
				// Example: with myMaximum 100, offset 90 and length 1024, length becomes 10; an
				// offset of 100 or more returns 0 and copies nothing.
				if (offset >= myMaximum)
				{
					return 0;
				}
				if ((offset + length) > myMaximum)
				{
					length = myMaximum - (int)offset;
				}
			}

			if (length == Int32.MaxValue)
			{
				throw new ArgumentOutOfRangeException("length", "length is too large");
			}

			UInt32 returnedLength;
			// The extra slot is room for a terminator; the MaxValue check above keeps length + 1
			// from overflowing int.
			char[] temp = new char[length + 1];

			returnedLength = myRow.RsqlGetColumnClob(myColumn, (uint)offset, temp, (uint)(length + 1));

			if (returnedLength > 0)
			{
				int len = Math.Min((int)returnedLength, temp.Length);

				// A trailing zero is the terminator, so it is neither counted nor copied; a
				// reported count larger than temp is reduced by one instead.
				if (temp[len-1] == 0)
				{
					len--;
					returnedLength--;
				}
				else if (returnedLength > temp.Length)
				{
					returnedLength--;
				}

				if (len > 0)
				{
					// The copy is clipped again to the space left in buffer after bufferOffset.
					Array.Copy(temp, 0, buffer, bufferOffset, Math.Min(len, buffer.Length - bufferOffset));
				}
			}
			return (long)returnedLength;
		}
	}
}
