/*
 * Holds a string parameter value for a statement, with the statement's AssignWStringParam
 * registered as the assign method by both constructors. Every conversion parses the stored string,
 * the numeric and date ones with the current culture, so "1,5" can read differently under
 * different cultures. Text that does not parse throws from the Parse call or from the Guid
 * constructor.
 */
using System;
using System.Globalization;
using System.Data.Common;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
	/// <summary>
	/// Summary description for RsqlStringParameter.
	/// </summary>
	public class RsqlStringParameter : RsqlParameter
	{
		private string data;

		public RsqlStringParameter(RsqlStatement stmt, string parameterName, string data) : base(stmt, parameterName)
		{
			AssignMethod = stmt.AssignWStringParam;
			this.data = data;
		}

		public RsqlStringParameter(RsqlStatement stmt, string parameterName, string data, int max) : base(stmt, parameterName)
		{
			AssignMethod = stmt.AssignWStringParam;
			// A positive max shorter than the string trims it, so max 3 turns "abcdef" into "abc";
			// max 0 or a larger max keeps it whole, and a null data throws here only when max is
			// positive.
			if (max > 0 && max < data.Length)
			{
				this.data = data.Substring(0, max);
			}
			else
			{
				this.data = data;
			}
		}

		public override string AsString()
		{
			return data;
		}

		public override byte[] AsBytes()
		{
			// Byte conversion is left to BinaryConverter.ConvertFrom on the stored string.
			return BinaryConverter.ConvertFrom(data);
		}

		public override bool AsBoolean()
		{
			return Boolean.Parse(data);
		}

		public override sbyte AsSByte()
		{
			return SByte.Parse(data, CultureInfo.CurrentCulture);
		}

		public override Int16 AsInt16()
		{
			return Int16.Parse(data, CultureInfo.CurrentCulture);
		}

		public override int AsInt32()
		{
			return Int32.Parse(data, CultureInfo.CurrentCulture);
		}

		public override Int64 AsInt64()
		{
			return Int64.Parse(data, CultureInfo.CurrentCulture);
		}

		public override float AsSingle()
		{
			return Single.Parse(data, CultureInfo.CurrentCulture);
		}

		public override double AsDouble()
		{
			return Double.Parse(data, CultureInfo.CurrentCulture);
		}

		public override int AsDate()
		{
			// The string is parsed as a DateTime, then DateTimeConverter turns it into the integer
			// date form that AsDate returns.
			return DateTimeConverter.RDateFromDate(DateTime.Parse(data, CultureInfo.CurrentCulture));
		}

		public override int AsTime()
		{
			return DateTimeConverter.RTimeFromTime(DateTime.Parse(data, CultureInfo.CurrentCulture));
		}

		public override TimestampVal AsTimestamp()
		{
			return DateTimeConverter.RTimestampFromTimestamp(DateTime.Parse(data, CultureInfo.CurrentCulture));
		}

		public override Guid AsGuid()
		{
			return new Guid(data);
		}

		public override decimal AsDecimal()
		{
			return Decimal.Parse(data, CultureInfo.CurrentCulture);
		}
	}
}
