/*
 * Keeps process-wide outbound traffic counters in one lazily created instance and formats them as
 * a text report. Each public static method takes the shared lock before touching the instance, so
 * counter updates happen one call at a time. When a connection opens after more than ten seconds
 * without activity, the totals and start time are reset. Each recorded message or connection moves
 * the recent-activity time forward, and the report divides the totals by the span from the start
 * time to that time.
 */
using System;
using System.Text;

internal class TrafficStatistics
{
    #region Singleton routine
    private static readonly object _sync = new object();
    private static TrafficStatistics _current = null;

    private static TrafficStatistics Current
    {
        get
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads from both creating it. The public methods already
            // hold _sync here, and one thread may re-enter the same monitor.
            if (_current == null)
            {
                lock (_sync)
                {
                    if (_current == null)
                    {
                        _current = new TrafficStatistics();
                    }
                }
            }

            return _current;
        }
    }
    #endregion

    #region Public properties and functions
    public static void RecordMessage(int messageSize)
    {
        lock (_sync)
        {
            Current.OnOutboundMessageSentRoutine(messageSize);
        }
    }

    public static void RecordConnectionOpened()
    {
        lock (_sync)
        {
            Current.OnConnectionCreatedRoutine();
        }
    }

    public static void RecordConnectionClosed()
    {
        lock (_sync)
        {
            Current.OnConnectionDestoriedRoutine();
        }
    }

    public static string GetReport()
    {
        lock (_sync)
        {
            return Current.PrintStatRoutine();
        }
    }

    public static bool TryTakeReport()
    {
        lock (_sync)
        {
            return Current.ReportStatRoutine();
        }
    }
    #endregion

    #region Internal implementations
    int _reportRateInSeconds = 10;
    bool _hasChange = true;
    DateTime _recentMessageTime = DateTime.MinValue;
    DateTime _startTime = DateTime.MinValue;
    long _totalMessage = 0L;
    long _totalConnection = 0L;
    long _connectionCount = 0L;
    long _maxConnection = 0L;
    long _totalBytes = 0L;

    private bool ReportStatRoutine()
    {
        // Returns true at most once per change. After ten quiet seconds with unreported records,
        // the flag is cleared, so later calls return false until something new is recorded.
        if (HasTimeoutEvent() && _hasChange)
        {
            _hasChange = false;
            return true;
        }

        return false;
    }

    private string PrintStatRoutine()
    {
        StringBuilder sb = new StringBuilder();
        var sep = new string('=', 76);
        sb.AppendLine(sep);

        var ms = (long)_recentMessageTime.Subtract(_startTime).TotalMilliseconds;

        // Each of these cases would divide by zero below, so only the raw totals are printed.
        if (ms == 0 || _totalMessage == 0 || _totalConnection == 0)
        {
            sb.Append(string.Format("Total {0} connection(s) and {1} message(s) sent ...\r\n", this._totalConnection, this._totalMessage));
            sb.AppendLine(sep);
            return sb.ToString();
        }

        // Rates use whole-number division by the span in milliseconds. For example, 10 messages
        // over 2000 ms give 10*1000/2000 = 5 per second and 300 per minute, while 3 messages over
        // 2000 ms truncate to 1.
        var msgRate = (this._totalMessage * 1000) / ms;
        var connRate = (this._totalConnection * 1000) / ms;
        var bytesPerSec = (this._totalBytes * 1000) / ms;
        var bytesPerMsg = this._totalBytes / this._totalMessage;

        sb.Append(string.Format("Outbound statistic during {0} - {1}, total {2:000} ms\r\n", this._startTime, this._recentMessageTime, ms));
        sb.Append(string.Format("Total {0:N0} connection(s) created, {1:N0} per second, {2:N0} per minute\r\n", this._totalConnection, connRate, connRate * 60));
        sb.Append(string.Format("Total {0:N0} message(s) sent, {1:N0} per second, {2:N0} per minute\r\n", this._totalMessage, msgRate, msgRate * 60));
        sb.Append(string.Format("Total {0:N0} Kb, {1:N0} Kb per message, {2:N0} Kb per second, {3:N0} Kb per minute\r\n", this._totalBytes, bytesPerMsg, bytesPerSec, bytesPerSec * 60));
        sb.Append(string.Format("Exists {0} connection(s), {1} max concurrent connections\r\n", this._connectionCount, this._maxConnection));
        sb.AppendLine(sep);

        return sb.ToString();
    }

    private bool HasTimeoutEvent()
    {
        return DateTime.Now.Subtract(_recentMessageTime).TotalSeconds > _reportRateInSeconds;
    }

    /// <summary>
    /// The live connection count is not cleared, so connections still open carry over into the new
    /// span.
    /// </summary>
    void ResetStat()
    {
        _totalMessage = 0L;
        _totalConnection = 0L;
        _maxConnection = 0L;
        _totalBytes = 0L;
    }

    private void OnOutboundMessageSentRoutine(int messageSize)
    {
        _totalMessage++;
        _totalBytes += messageSize;
        _hasChange = true;

        _recentMessageTime = DateTime.Now;
    }

    private void OnConnectionCreatedRoutine()
    {
        // _recentMessageTime starts at DateTime.MinValue, so the first connection always resets
        // the totals and starts a new span.
        if (HasTimeoutEvent())
        {
            ResetStat();
            _startTime = DateTime.Now;
        }

        _hasChange = true;
        _totalConnection++;
        _connectionCount++;

        if (_connectionCount > _maxConnection) _maxConnection = _connectionCount;

        _recentMessageTime = DateTime.Now;
    }

    private void OnConnectionDestoriedRoutine()
    {
        _connectionCount--;
    }

    #endregion
}
