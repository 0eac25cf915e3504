namespace Garrovia.Rdm.Sql
{
  using System;
  using Garrovia.Rdm.Util;

  /// <summary>
  /// Implementation of Rsql parameter assigned a time data type
  /// </summary>
  public class RsqlTimeParameter : RsqlParameter
  {
    #region Fields

    /// <summary>
    /// The time value is worked out once, in the constructor, and every numeric and byte accessor
    /// returns that same value.
    /// </summary>
    private int rTime;
    private DateTime time;

    #endregion

    #region Constructors

    /// <summary>
    /// Instantiate a new RsqlTimeParameter.</summary>
    /// <param name="stmt">
    /// The Rsql statement object that uses this object as a field or parameter</param>
    /// <param name="parameterName">
    /// The name that the statement uses to identify the parameter.</param>
    /// <param name="time">
    /// The input value of the parameter.</param>
    public RsqlTimeParameter(RsqlStatement stmt, string parameterName, DateTime time)
      : base(stmt, parameterName)
	{
      this.AssignMethod = new AssignMethod(stmt.AssignTimeParam);
      this.time = time;
      rTime = DateTimeConverter.RTimeFromTime(time);
    }

    #endregion

    #region RsqlParameter implementation
    /// <summary>Returns the input value of the parameter as a string.</summary>
    /// <returns>The input value of the parameter as a string.</returns>
    public override string AsString()
    {
      // The string comes from the original DateTime, so it includes the date part and follows the
      // current culture, unlike the numeric forms.
      return this.time.ToString();
    }

    /// <summary>Returns the input value of the parameter as an array of bytes.</summary>
    /// <returns>The input value of the parameter as an array of bytes.</returns>
    public override byte[] AsBytes()
    {
      return BitConverter.GetBytes(this.rTime);
    }

    /// <summary>Convert the input value to an Int32 (Java int) data type.</summary>
    /// <returns>The input value converted to Int32 (Java int) data type.</returns>
    public override Int32 AsInt32()
    {
      return this.rTime;
    }

    /// <summary>Convert the input value to an Int64 (Java long) data type.</summary>
    /// <returns>The input value converted to Int64 (Java long) data type.</returns>
    public override Int64 AsInt64()
    {
      return this.rTime;
    }

    /// <summary>Convert the input value to an Int32 (Java int) data type.</summary>
    /// <returns>The input value converted to Int32 (Java int) data type.</returns>
	public override Int32 AsTime()
    {
      return rTime;
    }

    /// <summary>Convert the input value a TimestampVal data type</summary>
    /// <returns>A TimestampVal with a zero date and the input value as its time.</returns>
    public override TimestampVal AsTimestamp()
    {
      // Used as a timestamp, the date part is zero and only the time of day is kept.
      return new TimestampVal(0, rTime);
    }
    #endregion
  }
}
