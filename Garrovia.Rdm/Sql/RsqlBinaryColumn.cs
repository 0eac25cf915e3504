/*
 * Holds a binary column value in its own copy of the bytes, and AsBytes hands out a further copy,
 * so callers cannot change the stored data.
 */
using System;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
	public class RsqlBinaryColumn : RsqlColumn
	{
		public
		RsqlBinaryColumn(byte[] data, int max)
		{
			// A max of 0 or less means no limit. Otherwise the data is cut to its first max bytes;
			// for example, 10 bytes with max 4 keeps 4.
			if (max > 0 && data.Length > max)
			{
				this.data = new byte[max];
				Array.Copy(data, 0, this.data, 0, max);
			}
			else
				this.data = (byte[])data.Clone();
		}

		public override string AsString()
		{
			return BinaryConverter.ConvertToString(this.data);
		}

		public override byte[] AsBytes()
		{
			return (byte[])this.data.Clone();
		}

		public override Guid AsGuid()
		{
			// Only exactly 16 bytes form a Guid; any other length throws.
			if (this.data.Length == 16)
				return new Guid(this.data);
			else
				throw new InvalidCastException();
		}

		/// <summary>
		/// With a null buffer this returns the total length. Otherwise it copies at most length
		/// bytes from offset; for example, 10 bytes at offset 8 with length 5 copies 2 and returns
		/// 2.
		/// </summary>
		public override long GetBytes(long offset, byte[] buffer, int bufferOffset, int length)
		{
			if (buffer == null)
				return this.data.Length;

			if (offset >= this.data.Length)
				return 0;

			int canRead = (int) (this.data.Length - offset);

			if (length > canRead)
				length = canRead;

			Array.Copy(this.data, offset, buffer, bufferOffset, length);
			return length;
		}

		// Members
		private byte[] data;
	}
}
