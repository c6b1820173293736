/*
 * Extension methods that cut a DateTime down to its minute, hour or day by building a new value
 * with the lower fields set to zero. Seconds and sub-second ticks are dropped, and the result's
 * Kind is Unspecified.
 */
using System;

static class DateTimeExtensions
{
	public static DateTime TruncateToMinute(this DateTime value)
	{
		return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0);
	}

	public static DateTime TruncateToHour(this DateTime value)
	{
		return new DateTime(value.Year, value.Month, value.Day, value.Hour, 0, 0);
	}


	public static DateTime TruncateToDay(this DateTime value)
	{
		return new DateTime(value.Year, value.Month, value.Day, 0, 0, 0);
	}
}
