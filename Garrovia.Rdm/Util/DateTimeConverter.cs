using System;

namespace Garrovia.Rdm.Util {
	public static class DateTimeConverter {
		/// <summary>
		/// Day number counted from 1 Jan of year 1 as day 1 (proleptic Gregorian), so toDate(1,1,1)
		/// is 1 and toDate(1,1,2) is 366.
		/// </summary>
		private static int toDate(int month, int day, int year) {
			int date = day;
			for (int m = 1; m < month; ++m)
				date += DateTime.DaysInMonth(year, m);
			// Only whole years before this one are counted, hence the decrement before adding 365
			// per year plus the leap-day corrections.
			year--;
			date += 365 * year;
			date += year / 4;
			date -= year / 100;
			date += year / 400;
			return date;
		}

		private static DateTime setDate(int date) {
			// Each year has at most 366 days, so this starting guess is never past the true year;
			// the loop then walks forward.
			int year = date / 366 + 1;

			while (date >= toDate(1, 1, year))
				year++;
			// The loop stops on the first year that starts after the date, so step back one.
			year--;

			int month = 1;
			while (date > toDate(month, DateTime.DaysInMonth(year, month), year))
				month++;

			// Example: day 32 gives year 1, month 2 (31 < 32), day 32 - 32 + 1 = 1, that is 1 Feb
			// 0001.
			int day = date - toDate(month, 1, year) + 1;

			return new DateTime(year, month, day);
		}

		private static DateTime setTime(int time) {
			// Adds half a millisecond (5 tenths) so the final division by 10 rounds to the nearest
			// millisecond instead of truncating. The last half millisecond of the day stays at
			// 23:59:59.999 instead of rounding to hour 24.
			time = Math.Min(time + 5, 863999999);
			// hours 
			int hour = time / 60 / 60 / 1000 / 10;
			// minutes
			int minute = (time - hour * 60 * 60 * 1000 * 10) / 60 / 1000 / 10;
			// seconds
			int second = (time - hour * 60 * 60 * 1000 * 10 - minute * 60 * 1000 * 10) / 1000 / 10;
			//milliseconds ticks
			int milliseconds = (time - hour * 60 * 60 * 1000 * 10 - minute * 60 * 1000 * 10 - second * 1000 * 10) / 10;
			// Only the time part is meaningful; the date is fixed at 1/1/0001 and the callers take
			// just the time fields.
			return new DateTime(1, 1, 1, hour, minute, second, milliseconds);
		}

		private static int getDate(DateTime date) {
			return toDate(date.Month, date.Day, date.Year);
		}

		private static int getTime(DateTime time) {
			// Example: 01:00:00.000 gives 3600 * 1000 * 10 = 36,000,000 tenths of a millisecond.
			return (((((time.Hour * 60) + time.Minute) * 60) + time.Second) * 1000 + time.Millisecond) * 10;
		} 
        
        /// <summary>
		/// Converts a date (number of days since 1/1/0001) to DateTime
		/// </summary>
		/// <param name="date">date in days</param>
		/// <returns>DateTime with the Date  </returns>
		public static DateTime DateFromRDate(int date) {
			return setDate(date);
		}

		/// <summary>
		///  Converts time (in tenths of a millisecond) to DateTime
		/// </summary>
		/// <param name="time">time in tenths of a millisecond</param>
		/// <returns> Date Time with time</returns>
		public static DateTime TimeFromRTime(int time) {
			return setTime(time);
		}

		/// <summary>
		/// Converts a Timestamp  to DateTime
		/// </summary>
		/// <param name="date"> date from timestamp</param>
		/// <param name="time"> time from timestamp</param>
		/// <returns>DateTime with date and time</returns>
		public static DateTime TimestampFromRTimestamp(int date, int time) {
			// 1. get date
			DateTime datePart = setDate(date);

			//2.get time
			DateTime timePart = setTime(time);
			// Merges the separately converted parts, because each helper returns a DateTime with
			// the other half left at its default.
			return new DateTime(datePart.Year, datePart.Month, datePart.Day, timePart.Hour, timePart.Minute, timePart.Second, timePart.Millisecond);
		}
		/// <summary>
		/// Converts DateTime to number of days since 1/1/1
		/// </summary>
		/// <param name="date">date</param>
		/// <returns>days number of days since 1/1/1</returns>
		public static int RDateFromDate(DateTime date) {
			return getDate(date);
		}

		/// <summary>
		/// Converts DateTime to number of Ticks (msec*10)
		/// </summary>
		/// <param name="time"> time of day</param>
		/// <returns>number of ticks (msec*10) since midnight</returns>
		public static int RTimeFromTime(DateTime time) {
			return getTime(time);
		}

		public static TimestampVal RTimestampFromTimestamp(DateTime timestamp) {
			return new TimestampVal {
				Date = getDate(timestamp),
				Time = getTime(timestamp),
			};
		}

	}
}
