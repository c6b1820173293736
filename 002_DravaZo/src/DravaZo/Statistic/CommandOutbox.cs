using System;
using System.Text;

/// <summary>
/// Inbound twin of TrafficStatistics: counts received connections and messages and gives the console report.
/// </summary>
internal class CommandOutbox
{
    private static readonly object _sync = new object();
    private static int _reportRateInSeconds = 10;
    private static bool _hasChange = true;
    private static DateTime _recentMessageTime = DateTime.MinValue;
    private static DateTime _startTime = DateTime.MinValue;
    private static long _totalMessage = 0L;
    private static long _totalConnection = 0L;
    private static long _connectionCount = 0L;
    private static long _maxConnection = 0L;
    private static long _totalBytes = 0L;

    public static void MessageReceived(int messageSize)
    {
        lock (_sync)
        {
            _totalMessage++;
            _totalBytes += messageSize;
            _hasChange = true;
            _recentMessageTime = DateTime.Now;
        }
    }

    public static void ConnectionOpened()
    {
        lock (_sync)
        {
            if (HasTimeoutEvent())
            {
                _totalMessage = 0L;
                _totalConnection = 0L;
                _maxConnection = 0L;
                _totalBytes = 0L;
                _startTime = DateTime.Now;
            }

            _hasChange = true;
            _totalConnection++;
            _connectionCount++;

            if (_connectionCount > _maxConnection) _maxConnection = _connectionCount;

            _recentMessageTime = DateTime.Now;
        }
    }

    public static void ConnectionClosed()
    {
        lock (_sync)
        {
            _connectionCount--;
        }
    }

    public static bool TryTakeReport()
    {
        lock (_sync)
        {
            if (HasTimeoutEvent() && _hasChange)
            {
                _hasChange = false;
                return true;
            }

            return false;
        }
    }

    public static string GetReport()
    {
        lock (_sync)
        {
            StringBuilder sb = new StringBuilder();
            var sep = new string('=', 76);
            sb.AppendLine(sep);

            var ms = (long)_recentMessageTime.Subtract(_startTime).TotalMilliseconds;

            if (ms == 0 || _totalMessage == 0 || _totalConnection == 0)
            {
                sb.Append(string.Format("Total {0} connection(s) and {1} message(s) received ...\r\n", _totalConnection, _totalMessage));
                sb.AppendLine(sep);
                return sb.ToString();
            }

            var msgRate = (_totalMessage * 1000) / ms;
            var connRate = (_totalConnection * 1000) / ms;
            var bytesPerSec = (_totalBytes * 1000) / ms;
            var bytesPerMsg = _totalBytes / _totalMessage;

            sb.Append(string.Format("Inbound statistic during {0} - {1}, total {2:000} ms\r\n", _startTime, _recentMessageTime, ms));
            sb.Append(string.Format("Total {0:N0} connection(s) accepted, {1:N0} per second, {2:N0} per minute\r\n", _totalConnection, connRate, connRate * 60));
            sb.Append(string.Format("Total {0:N0} message(s) received, {1:N0} per second, {2:N0} per minute\r\n", _totalMessage, msgRate, msgRate * 60));
            sb.Append(string.Format("Total {0:N0} Kb, {1:N0} Kb per message, {2:N0} Kb per second, {3:N0} Kb per minute\r\n", _totalBytes, bytesPerMsg, bytesPerSec, bytesPerSec * 60));
            sb.Append(string.Format("Exists {0} connection(s), {1} max concurrent connections\r\n", _connectionCount, _maxConnection));
            sb.AppendLine(sep);

            return sb.ToString();
        }
    }

    private static bool HasTimeoutEvent()
    {
        return DateTime.Now.Subtract(_recentMessageTime).TotalSeconds > _reportRateInSeconds;
    }
}
