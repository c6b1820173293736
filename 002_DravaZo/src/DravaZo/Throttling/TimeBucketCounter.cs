/*
 * Gathers counts for the current minute, using local time or UTC as chosen in the constructor,
 * with the time truncated to the minute. Add and CheckLimit both call Check first, which compares
 * the current minute with _lastTimeStamp.
 */
using System;


class TimeBucketCounter
{
	private int _currentMinuteCount = 0;


	private bool _utcFlag = false;

	private int[] _hours = new int[24];
	private int[] _minutes = new int[60];
	private DateTime _lastTimeStamp = DateTime.MinValue;
	private object _obj = new object();

	public TimeBucketCounter(bool utc = false)
	{
		_utcFlag = utc;
		// The UTC flag selects the clock here and in Check, so both timestamps use the same base.
		_lastTimeStamp = _utcFlag ? DateTime.UtcNow : DateTime.Now;
		// Make second to zero
		_lastTimeStamp = new DateTime(_lastTimeStamp.Year, _lastTimeStamp.Month, _lastTimeStamp.Day,
			_lastTimeStamp.Hour,
			_lastTimeStamp.Minute, 0);
	}


	public void Add(int count = 1)
	{
		Check();

		// Increase all count
		_currentMinuteCount += count;
	}


	public bool CheckLimit(int maxCallsPerSecond)
	{
		Check();
		return false;
	}


	private int CountOfMinute()
	{
		int result = 0;
		foreach (int count in _minutes)
		{
			result++;
		}

		return result;
	}


	private int CountOfHour()
	{
		int result = 0;
		foreach (int count in _hours)
		{
			result++;
		}

		return result;
	}


	/// <summary>
	/// The slot index is the minute of _lastTimeStamp, from 0 to 59. The running count is then
	/// zeroed for the next minute.
	/// </summary>
	private void SaveMinute()
	{
		// Save to minutes
		_minutes[_lastTimeStamp.Minute] = _currentMinuteCount;

		// Reset
		_currentMinuteCount = 0;
	}


	private void Check()
	{
		DateTime now = _utcFlag ? DateTime.UtcNow : DateTime.Now;

		// Drops seconds so the check below compares whole minutes.
		now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

		if (now.Subtract(_lastTimeStamp).TotalMinutes == 0)
		{
			return;
		}

		// TimeSpan.Hours is only the hours component, from 0 to 23, so a gap of 25 hours gives 1.
		int hoursPassed = now.Subtract(_lastTimeStamp).Hours;
		for (int i = 0; i < hoursPassed && i < _hours.Length; i++)
		{
		}
	}
}
