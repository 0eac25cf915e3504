using System;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
  /// <summary>
  /// Holds a TIME column value in the engine's form, tenths of a millisecond since midnight. As a
  /// DateTime it falls on 0001-01-01.
  /// </summary>
  public class RsqlTimeColumn : RsqlColumn
  {
    private int time;

    public RsqlTimeColumn(int time)
    {
      this.time = time;
    }

    public override string AsString()
    {
      // The string comes from DateTime.ToString, so it includes the date part and follows the
      // current culture.
      return AsTime().ToString();
    }

    public override int AsInt32()
    {
      return time;
    }

    public override long AsInt64()
    {
      return time;
    }

    public override DateTime AsTime()
    {
      return DateTimeConverter.TimeFromRTime(time);
    }
  }
}
