/*
 * Binds a DateTime as a statement parameter. It is converted once, at construction, to the int
 * from DateTimeConverter.RDateFromDate, which the numeric, byte, date and timestamp accessors
 * return.
 */
using System;
using System.Text;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
	public class RsqlDateParameter : RsqlParameter
	{
		public
		RsqlDateParameter(RsqlStatement stmt, string parameterName, DateTime date) : base(stmt, parameterName)
		{
			this.AssignMethod = new AssignMethod(stmt.AssignDateParam);
			this.date = date;
			this.rDate = DateTimeConverter.RDateFromDate(date);
		}

		public override string AsString()
		{
			// Uses DateTime's default formatting for the current culture.
			return this.date.ToString();
		}

		public override byte[] AsBytes()
		{
			return BitConverter.GetBytes(this.rDate);
		}

		public override int AsInt32()
		{
			return this.rDate;
		}

		public override long AsInt64()
		{
			return (long)this.rDate;
		}

		public override int AsDate()
		{
			return this.rDate;
		}

		public override TimestampVal AsTimestamp()
		{
			// The timestamp carries the converted date and 0 as its second part.
			return new TimestampVal(this.rDate, 0);
		}

		// Members
		private int rDate;
		private DateTime date;
	}
}
