/*
 * Holds a decimal parameter value for a statement, with the statement's AssignDecimalParam
 * registered as the assign method. Conversions use the Decimal methods on the stored value.
 */
using System;
using System.Globalization;
using System.Data.Common;

namespace Garrovia.Rdm.Sql
{
	/// <summary>
	/// Summary description for RsqlDecimalParameter.
	/// </summary>
	public class RsqlDecimalParameter : RsqlParameter
	{
		private decimal data;

		public RsqlDecimalParameter(RsqlStatement stmt, string parameterName, decimal data) : base(stmt, parameterName)
		{
			AssignMethod = stmt.AssignDecimalParam;
			this.data = data;
		}

		public override string AsString()
		{
			return data.ToString(CultureInfo.CurrentCulture);
		}

		public override bool AsBoolean()
		{
			// Any nonzero value, including a fraction such as 0.5, counts as true.
			return (data != 0) ? true : false;
		}

		public override SByte AsSByte()
		{
			// The Decimal.To integer conversions drop the fraction and throw OverflowException
			// when the result is out of range; for example 300 cannot become an SByte.
			return Decimal.ToSByte(data);
		}

		public override Int16 AsInt16()
		{
			return Decimal.ToInt16(data);
		}

		public override int AsInt32()
		{
			return Decimal.ToInt32(data);
		}

		public override Int64 AsInt64()
		{
			return Decimal.ToInt64(data);
		}

		public override float AsSingle()
		{
			return Decimal.ToSingle(data);
		}

		public override double AsDouble()
		{
			return Decimal.ToDouble(data);
		}

		public override decimal AsDecimal()
		{
			return data;
		}
	}
}
