namespace Garrovia.Rdm.Sql
{
  using System;
  using System.Globalization;

  /// <summary>
  /// Implementation of Rsql parameter assigned a double data type
  /// </summary>
  public class RsqlDoubleParameter : RsqlParameter
  {
    #region Fields

    private double data;

    #endregion

    #region Constructors

    /// <summary>
    /// Instantiate a new RsqlDoubleParameter.</summary>
    /// <param name="stmt">
    /// The Rsql statement object that uses this object as a field or parameter</param>
    /// <param name="parameterName">
    /// The name that the statement uses to identify the parameter.</param>
    /// <param name="data">
    /// The input value of the parameter.</param>
    public RsqlDoubleParameter(RsqlStatement stmt, string parameterName, double data)
      : base(stmt, parameterName)
    {
      this.AssignMethod = new AssignMethod(stmt.AssignDoubleParam);
      this.data = data;
    }

    #endregion

    #region RsqlParameter implementation
    /// <summary>
    /// Returns the input value of the parameter as a string.
    /// </summary>
    /// <returns>The input value of the parameter as a string.</returns>
    public override string AsString()
    {
      // The text depends on the current culture, so the decimal separator can differ between
      // machines.
      return this.data.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns the input value of the parameter as an array of bytes.
    /// </summary>
    /// <returns>The input value of the parameter as an array of bytes.</returns>
    public override byte[] AsBytes()
    {
      return BitConverter.GetBytes(this.data);
    }

    /// <summary>
    /// Convert the input value to a Boolean (Java boolean) data type.
    /// </summary>
    /// <returns>The input value converted to a Boolean (Java boolean) data type.</returns>
    public override bool AsBoolean()
    {
      return (this.data != 0);
    }

    /// <summary>
    /// Convert the input value to an SByte (Java byte) data type.
    /// </summary>
    /// <returns>The input value converted to a SByte (Java byte) data type.</returns>
    public override SByte AsSByte()
    {
      // The integer conversions truncate toward zero, so 2.9 becomes 2; out-of-range values are
      // not checked.
      return (SByte)this.data;
    }

    /// <summary>
    /// Convert the input value to a Int16 (Java short) data type.
    /// </summary>
    /// <returns>The input value converted to a Int16 (Java short) data type.</returns>
    public override Int16 AsInt16()
    {
      return (Int16)this.data;
    }

    /// <summary>
    /// Convert the input value to a Int32 (Java int) data type.
    /// </summary>
    /// <returns>The input value converted to a Int32 (Java int) data type.</returns>
    public override Int32 AsInt32()
    {
      return (Int32)this.data;
    }

    /// <summary>
    /// Convert the input value to a Int64 (Java long) data type.
    /// </summary>
    /// <returns>The input value converted to a Int64 (Java long) data type.</returns>
    public override Int64 AsInt64()
    {
      return (Int64)this.data;
    }

    /// <summary>
    /// Convert the input value to a Single (Java float) data type.
    /// </summary>
    /// <returns>The input value converted to a Single (Java float) data type.</returns>
    public override Single AsSingle()
    {
      return (Single)this.data;
    }

    /// <summary>
    /// Convert the input value to a Double (Java double) data type.
    /// </summary>
    /// <returns>The input value converted to a Double (Java double) data type.</returns>
    public override double AsDouble()
    {
      return this.data;
    }

    public override decimal AsDecimal()
    {
      // Throws OverflowException for NaN, infinity or magnitudes beyond the decimal range.
      return (decimal)this.data;
    }
    #endregion

  }
}
