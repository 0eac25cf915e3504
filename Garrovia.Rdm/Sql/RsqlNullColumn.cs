/*
 * Stands for a SQL NULL column: Null is true and each accessor returns a default instead of
 * throwing. Strings and bytes give null, numbers give zero, AsBoolean gives false, AsChar gives
 * '\0', dates give DateTime.MinValue and AsGuid gives Guid.Empty.
 */
using System;

namespace Garrovia.Rdm.Sql
{
	public class RsqlNullColumn : RsqlColumn
	{
		public
		RsqlNullColumn()
		{
		}

		public override bool Null
		{ get { return true; } }

		public override string AsString()
		{
			return null;
		}

		public override char AsChar()
		{
			return '\0';
		}

		/// <summary>
		/// Copies nothing and reports 0, leaving the caller's buffer untouched.
		/// </summary>
		public override long GetChars(long offset, char[] buffer, int bufferOffset, int length)
		{
			return 0;
		}

		public override byte[] AsBytes()
		{
			return null;
		}

		public override long GetBytes(long offset, byte[] buffer, int bufferOffset, int length)
		{
			return 0;
		}

		public override bool AsBoolean()
		{
			return false;
		}

		public override sbyte AsSByte()
		{
			return 0;
		}

		public override short AsInt16()
		{
			return 0;
		}

		public override int AsInt32()
		{
			return 0;
		}

		public override long AsInt64()
		{
			return 0;
		}

		public override float AsSingle()
		{
			return 0;
		}

		public override double AsDouble()
		{
			return 0;
		}

		public override DateTime AsDate()
		{
			return DateTime.MinValue;
		}

		public override DateTime AsTime()
		{
			return DateTime.MinValue;
		}

		public override DateTime AsTimestamp()
		{
			return DateTime.MinValue;
		}

		public override Guid AsGuid()
		{
			return Guid.Empty;
		}

		public override decimal AsDecimal()
		{
			return 0;
		}
	}
}
