/*
 * Counts events inside a sliding window of _thresholdSeconds seconds: 60 by default, or 30 when
 * the constructor gets zero or a negative value. Record enqueues each event time and raises
 * _currentRate, and GetCount first dequeues times older than the window. A gap longer than the
 * window clears everything at once. The class takes no lock of its own.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Count occurrences within a sliding time window
/// </summary>
internal class SlidingWindowCounter
{

    private int _currentRate = 0;
    private DateTime _lastFire = DateTime.MinValue;
    private Queue<DateTime> _occurrences = new Queue<DateTime>();
    private int _thresholdSeconds = 60;

    public SlidingWindowCounter() { }

    /// <summary>
    /// Create and initalize thresholdTime property.
    /// </summary>
    /// <param name="thresholdSeconds"></param>
    public SlidingWindowCounter(int thresholdSeconds)
    {
        _thresholdSeconds = (thresholdSeconds <= 0) ? (30) : thresholdSeconds;
    }

    public void Record()
    {
        // Reset Counter if not fired within threshold
        if ((int)(DateTime.Now - _lastFire).TotalSeconds > _thresholdSeconds)
        {
            // The elapsed time is truncated to whole seconds, so with a 60 s window a gap of 60.9
            // s does not reset.
            _occurrences.Clear();
            _currentRate = 0;
        }
        _lastFire = DateTime.Now;
        _occurrences.Enqueue(_lastFire);
        _currentRate++;
    }

    public int GetCount()
    {
        RemoveOldOccurrences();
        return _currentRate;
    }

    public void Reset()
    {
        _occurrences.Clear();
        _currentRate = 0;
    }

    private void RemoveOldOccurrences()
    {
        if (_occurrences.Count == 0)
        {
            _currentRate = 0;
            return;
        }
        // Reset Counter if not fired within threshold
        if ((int)(DateTime.Now - _lastFire).TotalSeconds > _thresholdSeconds)
        {
            _occurrences.Clear();
            _currentRate = 0;
            return;
        }
        // With a 60 s window at 12:01:00, events before 12:00:00 are dequeued, and each one lowers
        // _currentRate by one.
        DateTime thresholdTime = DateTime.Now.AddSeconds(-_thresholdSeconds);
        while (_occurrences.Count > 0 && _occurrences.Peek() < thresholdTime)
        {
            _occurrences.Dequeue();
            _currentRate--;
        }
    }
}
