/*
 * Holds a timestamp as an integer date and an integer time, compared by value across both fields.
 */
using System;

namespace Garrovia.Rdm.Util {
  public struct TimestampVal : IEquatable<TimestampVal> {
    private int date;
    private int time;
    public TimestampVal(int date, int time) {
      this.date = date;
      this.time = time;
    }
    public TimestampVal(TimestampVal ts) {
      this.date = ts.Date;
      this.time = ts.Time;
    }
    public int Date {
      get { return date; }
      set { date = value; }
    }
    public int Time {
      get { return time; }
      set { time = value; }
    }
    public override int GetHashCode() {
      // XOR of the fields makes (1,2) and (2,1) hash alike; Equals still tells them apart.
      return date ^ time;
    }
    public override bool Equals(object obj) {
      if (!(obj is TimestampVal)) {
        return false;
      }
      return Equals((TimestampVal)obj);
    }
    public bool Equals(TimestampVal other) {
      return date == other.Date && time == other.Time;
    }
    public static bool operator ==(TimestampVal ts1, TimestampVal ts2) {
      return ts1.Equals(ts2);
    }
    public static bool operator !=(TimestampVal ts1, TimestampVal ts2) {
      return !ts1.Equals(ts2);
    }
  }
}
