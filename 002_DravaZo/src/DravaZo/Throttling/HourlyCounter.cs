using System;

class HourlyCounter
{
	/// <summary>
	/// hour boxes
	/// </summary>
	private int[] _hundredMillisecondsCounter;


	private DateTime _lastTimeStamp = DateTime.MinValue;
	private object _obj = new object();

	public HourlyCounter(int hours = 24)
	{
		if (hours <= 0)
		{
			hours = 1;
		}

		_lastTimeStamp = DateTime.Now;
		_hundredMillisecondsCounter = new int[hours];
	}


	public void FillSampleData()
	{
		for (int i = 0; i < _hundredMillisecondsCounter.Length; i++)
		{
			_hundredMillisecondsCounter[i] = (i + 1) * 10;
		}

		_lastTimeStamp = DateTime.Now.AddHours(-23);

		PrintHistory();
		Shift();
		PrintHistory();
	}


	public void PrintHistory()
	{
		for (int i = 0; i < _hundredMillisecondsCounter.Length; i++)
		{
			DateTime time = _lastTimeStamp.AddHours(-i);
			Console.WriteLine(string.Format("{0:00} {1}", time.Hour, _hundredMillisecondsCounter[i]));
		}

		Console.WriteLine(new string('=', 32));
	}


	public void Increment(int count = 1)
	{
		lock (_obj)
		{
			Shift();
			_hundredMillisecondsCounter[0] += count;
		}
	}


	private void Shift()
	{
		DateTime now = DateTime.Now;
		int hoursPassed = (int) (now - _lastTimeStamp).TotalHours;
		if (hoursPassed <= 0)
		{
			return;
		}

		int[] shifted = new int[_hundredMillisecondsCounter.Length];

		if (_hundredMillisecondsCounter.Length > hoursPassed)
		{
			Array.Copy(_hundredMillisecondsCounter, 0, shifted, hoursPassed,
				shifted.Length - hoursPassed
			);
		}

		_hundredMillisecondsCounter = shifted;
		_lastTimeStamp = now;
	}
}
