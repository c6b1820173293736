using System;
using System.Linq;

/// <summary>
/// MinuteHistogram is used to monitor the current rate of an event
/// (e.g. number of requests per minute)
/// </summary>
internal class MinuteHistogram
{
    /// <summary>
    /// Private array - index 0 hold current count - index 1 holds previous minute, index 2 holds two minutes past, etc
    /// </summary>
    int[] _rateArray;

    /// <summary>
    /// time of last shift
    /// </summary>
    DateTime _lastCallTime = DateTime.MinValue;
    object _syncRoot = new object();

    /// <summary>
    /// Initailizes the counter, setting the CounterLength of the rate (in minutes) - 
    /// for example the maximum rate would be measured over the last 60 minutes
    /// </summary>
    /// <param name="length">integer max number of minutes to measure</param>
    public MinuteHistogram(int length = 60)
    {
        // if a length is passed that is zero or negative, default to 1
        if (length <= 0) length = 1;

        _lastCallTime = DateTime.Now;
        _rateArray = new int[length];
    }

    /// <summary>
    /// Fills the counter with sample values and prints it before and after shifting
    /// </summary>
    public void SeedSample()
    {
        for (int i = 0; i < _rateArray.Length; i++)
            _rateArray[i] = (i + 1) * 10;

        _lastCallTime = DateTime.Now.AddMinutes(-60);

        PrintBuckets();
        ShiftCounter();
        PrintBuckets();
    }

    /// <summary>
    /// Prints every minute bucket to console
    /// </summary>
    public void PrintBuckets()
    {
        for (int i = 0; i < _rateArray.Length; i++)
            Console.WriteLine(string.Format("{0:00} {1}", i, _rateArray[i]));

        Console.WriteLine(new string('=', 32));
    }

    /// <summary>
    /// Increments the rate count by the amount specified
    /// </summary>
    /// <param name="amount">count to increment by</param>
    public void Add(int amount = 1)
    {
        lock (_syncRoot)
        {
            // shift any needed elements
            ShiftCounter();

            // increment 
            _rateArray[0] += amount;
        }

    }

    void ShiftCounter()
    {
        // get current time
        DateTime currTime = DateTime.Now;

        // calculate minutes between now and the last shift (or 0 if last shift < 1 minute)
        int minutesElapsed = (int)currTime.Subtract(_lastCallTime).TotalMinutes;

        // don't do anything if time not passed
        if (minutesElapsed <= 0) return;

        // allocate temp array
        int[] tempArray = new int[_rateArray.Length];

        // copy array into temp array if needed
        // e.g. if the array size is 5 then we define no shift unless the elapsed time is 5 minutes or more,
        // we always want to do a copy from index 0, but only if the minutes elapsed <= arraylength
        // hence the need for copy length ( if time elapsed is 10 minutes then we don't want to copy)
        if (_rateArray.Length > minutesElapsed)
            Array.Copy(_rateArray, 0, tempArray, minutesElapsed, tempArray.Length - minutesElapsed);

        // replace private array
        _rateArray = tempArray;

        // store last shift time
        _lastCallTime = currTime;
    }
}
