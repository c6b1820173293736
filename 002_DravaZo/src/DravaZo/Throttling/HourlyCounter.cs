/*
 * Keeps per-hour counts in an array where index 0 is the current hour and higher indexes are older
 * hours. Increment first shifts the array by the whole hours that have passed since the last
 * shift, dropping the oldest entries, and then adds to slot 0.
 */
using System;

class HourlyCounter
{
	/// <summary>
	/// hour boxes
	/// </summary>
	private int[] _hourCounts;


	private DateTime _lastTimeStamp = DateTime.MinValue;
	private object _obj = new object();

	public HourlyCounter(int hours = 24)
	{
		// A count below one becomes a single slot.
		if (hours <= 0)
		{
			hours = 1;
		}

		_lastTimeStamp = DateTime.Now;
		_hourCounts = new int[hours];
	}


	public void FillSampleData()
	{
		for (int i = 0; i < _hourCounts.Length; i++)
		{
			_hourCounts[i] = (i + 1) * 10;
		}

		_lastTimeStamp = DateTime.Now.AddHours(-23);

		PrintHistory();
		Shift();
		PrintHistory();
	}


	public void PrintHistory()
	{
		for (int i = 0; i < _hourCounts.Length; i++)
		{
			DateTime time = _lastTimeStamp.AddHours(-i);
			Console.WriteLine(string.Format("{0:00} {1}", time.Hour, _hourCounts[i]));
		}

		Console.WriteLine(new string('=', 32));
	}


	public void Increment(int count = 1)
	{
		lock (_obj)
		{
			Shift();
			_hourCounts[0] += count;
		}
	}


	private void Shift()
	{
		DateTime now = DateTime.Now;
		// The value is truncated toward zero, and _lastTimeStamp becomes now, so 2.9 hours shifts
		// by 2 and the remaining 0.9 hours is not carried over.
		int hoursPassed = (int) (now - _lastTimeStamp).TotalHours;
		if (hoursPassed <= 0)
		{
			return;
		}

		int[] shifted = new int[_hourCounts.Length];

		// With 3 hours passed in 24 slots, old slots 0 to 20 move to 3 to 23 and slots 0 to 2
		// start at zero. When hoursPassed is at least the length, every slot becomes zero.
		if (_hourCounts.Length > hoursPassed)
		{
			Array.Copy(_hourCounts, 0, shifted, hoursPassed,
				shifted.Length - hoursPassed
			);
		}

		_hourCounts = shifted;
		_lastTimeStamp = now;
	}
}
