using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Check connection rate for specific IP Address
/// </summary>
internal class RateCounter2
{
    #region Fields
    /// <summary>
    /// Current connections
    /// </summary>
    private int _connectionRate = 0;

    /// <summary>
    /// Synchronization lock
    /// </summary>
    private object _syncObject = new object();

    /// <summary>
    /// Connections 
    /// </summary>
    private Dictionary<string, SlidingWindowCounter> _whitelist = new Dictionary<string, SlidingWindowCounter>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Connections used to store all connections from no white list ips
    /// </summary>
    private Dictionary<string, int> _normalConnections = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used to restrict a subnet
    /// </summary>
    private SlidingWindowCounter _totalConnections = new SlidingWindowCounter();

    /// <summary>
    /// Connection seconds
    /// </summary>
    private int _connectionSeconds = 60;
    
    /// <summary>
    /// Occurance time
    /// </summary>
    private DateTime _lastOccurrence = DateTime.MinValue;
    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="RateCounter2"/> class.
    /// </summary>
    public RateCounter2()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RateCounter2"/> class.
    /// </summary>
    /// <param name="connectionSeconds">The threshold seconds.</param>
    public RateCounter2(int connectionSeconds)
    {
        _connectionSeconds = (connectionSeconds <= 0) ? (30) : connectionSeconds;
        _totalConnections = new SlidingWindowCounter(_connectionSeconds);
    }

    /// <summary>
    /// Print connection rates to console
    /// </summary>
    public void PrintRates()
    {
        foreach (string ipAddress in _whitelist.Keys)
        {
            int count = _whitelist[ipAddress].GetCount();
            if(_normalConnections.ContainsKey(ipAddress))
                count += _normalConnections[ipAddress];

            Console.WriteLine(string.Format("{0}: {1}", ipAddress, count));
        }

        foreach (string ipAddress in _normalConnections.Keys)
        {
            if (!_whitelist.ContainsKey(ipAddress))
                Console.WriteLine(string.Format("{0}: {1}", ipAddress, _normalConnections[ipAddress]));
        }

        Console.WriteLine(string.Format("Total: {0}", _totalConnections.GetCount() + _connectionRate));
    }

    /// <summary>
    /// Connection rate for all connections.
    /// </summary>
    public int GetTotalCount()
    {
        return _totalConnections.GetCount() + _connectionRate;
    }

    /// <summary>
    /// Mark the connection of the specified ip
    /// </summary>
    /// <param name="ipAddress"></param>
    public void Increment(string ipAddress)
    {
        if(!_normalConnections.ContainsKey(ipAddress))
            _normalConnections.Add(ipAddress, 0);

        _normalConnections[ipAddress]++;
        _connectionRate++;
    }

    /// <summary>
    /// Release the connection of the specified ip
    /// </summary>
    /// <param name="ipAddress"></param>
    public void Decrement(string ipAddress)
    {
        if (_normalConnections.ContainsKey(ipAddress))
        {
            if (--_normalConnections[ipAddress] == 0)
                _normalConnections.Remove(ipAddress);

            _connectionRate--;
        }
    }

    /// <summary>
    /// Fires the occurrence.
    /// </summary>
    /// <param name="ipAddress">The ip address.</param>
    public void Record(string ipAddress)
    {
        // Reset Counter if not fired within threshold
        if ((int)(DateTime.Now - _lastOccurrence).TotalSeconds > _connectionSeconds)
        {
            RemoveOldOccurrences();
        }

        recordConnection(ipAddress);

        _lastOccurrence = DateTime.Now;
    }

    /// <summary>
    /// Gets the connection rate.
    /// </summary>
    /// <param name="networkAdress">The ip address.</param>
    public int GetCount(string networkAdress)
    {
        SlidingWindowCounter whiteConnectionRate;
        int whiteCount = _whitelist.TryGetValue(networkAdress, out whiteConnectionRate) ? whiteConnectionRate.GetCount() : 0;
        int normalCount;
        int filteredCount = _normalConnections.TryGetValue(networkAdress, out normalCount) ? normalCount : 0;

        return whiteCount + filteredCount;
    }

    /// <summary>
    /// Records the connection.
    /// </summary>
    /// <param name="networkAddress">The networkAddress.</param>
    private void recordConnection(string networkAddress)
    {
        if (!_whitelist.ContainsKey(networkAddress))
            _whitelist.Add(networkAddress, new SlidingWindowCounter(_connectionSeconds));

        _whitelist[networkAddress].Record();
        _totalConnections.Record();
    }

    /// <summary>
    /// Removes the specified ip address.
    /// </summary>
    /// <param name="networkAdress">The ip address.</param>
    public void Remove(string networkAdress)
    {
        if (_whitelist.ContainsKey(networkAdress))
            _whitelist.Remove(networkAdress);
    }

    /// <summary>
    /// Resets all recorded occurrences.
    /// </summary>
    public void Reset()
    {
        RemoveOldOccurrences();
    }

    /// <summary>
    /// Removes the old occurrences.
    /// </summary>
    private void RemoveOldOccurrences()
    {
        _whitelist.Clear();
        _totalConnections.Reset();
    }
}
