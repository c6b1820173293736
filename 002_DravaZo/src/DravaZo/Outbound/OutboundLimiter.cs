using System;
using System.Collections.Generic;
using DravaZo.Outbound;

internal class OutboundLimiter
{
    #region Fields
    /// <summary>
    /// Global outbound rate limit settings
    /// </summary>
    private OutboundRateLimit _rate;

    /// <summary>
    /// Individual outbound rate limit for domains
    /// </summary>
    private IndividualOutboundRateLimit[] _domainRateLimits;

    /// <summary>
    /// Individual outbount rate limit for servers
    /// </summary>
    private IndividualOutboundRateLimit[] _serverRateLimits;

    /// <summary>
    /// Used for locking sync
    /// </summary>
    private object _syncObject = new object();

    /// <summary>
    /// Time of the last connection or message activity
    /// </summary>
    private DateTime _lastActivityTime = DateTime.MinValue;

    /// <summary>
    /// Start period of this Outbound connections manager
    /// </summary>
    private DateTime _startPeriod = DateTime.UtcNow;

    /// <summary>
    /// Previous message rate time
    /// </summary>
    private DateTime _previousMessageRateTime = DateTime.UtcNow;

    // Outbound connections for each server
    private KeyCounter _serverConnectionCounter = new KeyCounter();

    // Outbound connections for each domain
    private KeyCounter _domainConnectionCounter = new KeyCounter();

    // Connection Attempt Rate for each server
    private RateCounter2 _serverConnectionRate = new RateCounter2();

    // Connection Attempt Rate for each domain
    private RateCounter2 _domainConnectionRate = new RateCounter2();

    // Message rate for each server
    private RateCounter2 _serverMessageRate = new RateCounter2();

    // Message rate for each domain
    private RateCounter2 _domainMessageRate = new RateCounter2();

    // Message Status
    private int _sentMessages = 0;
    /// <summary>
    /// Checkup idel clients every X seconds
    /// </summary>
    private int _checkupPeriod = 10;

    /// <summary>
    /// Rule for simple server network
    /// </summary>
    private Dictionary<string, IndividualOutboundRateLimit> _serverWhiteRules = new Dictionary<string, IndividualOutboundRateLimit>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rule for complex server network pattern
    /// </summary>
    private List<IndividualOutboundRateLimit> _serverNetworkRules = new List<IndividualOutboundRateLimit>();

    /// <summary>
    /// Rule for simple domain
    /// </summary>
    private Dictionary<string, IndividualOutboundRateLimit> _domainWhiteRules = new Dictionary<string, IndividualOutboundRateLimit>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rule for complex domain pattern
    /// </summary>
    private List<IndividualOutboundRateLimit> _domainNetworkRules = new List<IndividualOutboundRateLimit>();
    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="OutboundLimiter" /> class.
    /// </summary>
    public OutboundLimiter(OutboundConfig config)
    {
        _rate = config.Rate;
        _domainRateLimits = config.DomainRateLimit;
        _serverRateLimits = config.ServerRateLimit;
        ReadRoutingRule();
    }

    #endregion

    #region Members
    /// <summary>
    /// Print connection and message statistics to console
    /// </summary>
    public void PrintStatistics()
    {
        lock (_syncObject)
        {
            if (Console.ForegroundColor != ConsoleColor.Green)
                Console.ForegroundColor = ConsoleColor.Green;

            Console.WriteLine("------Server Connections------");
            _serverConnectionCounter.PrintCounts();
            Console.WriteLine("------Domain Connections------");
            _domainConnectionCounter.PrintCounts();
            Console.WriteLine("------Server Connection Rate------");
            _serverConnectionRate.PrintRates();
            Console.WriteLine("------Domain Connection Rate------");
            _domainConnectionRate.PrintRates();
            Console.WriteLine("------Server Message Rate------");
            _serverMessageRate.PrintRates();
            Console.WriteLine("------Domain Message Rate------");
            _domainMessageRate.PrintRates();

            int elapsedSeconds = (int)DateTime.UtcNow.Subtract(_startPeriod).TotalSeconds;
            Console.WriteLine("------Message Status------");
            Console.WriteLine("Total {0} messsage sent since {1} ({2} s)", _sentMessages, _startPeriod.ToLocalTime(), elapsedSeconds);
            if (elapsedSeconds > 0)
                Console.WriteLine("{0:0.00} per second, {1:0.00} per minutes", (double)_sentMessages / elapsedSeconds, (double)_sentMessages / elapsedSeconds * 60);

            Console.WriteLine(new string('=', 76));

            if (Console.ForegroundColor != ConsoleColor.Gray)
                Console.ForegroundColor = ConsoleColor.Gray;
        }
    }

    /// <summary>
    /// Gets a value indicating whether this instance has been idle for the checkup period.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is idle; otherwise, <c>false</c>.
    /// </value>
    public bool IsIdle()
    {
        lock (_syncObject)
        {
            return DetermineIdle();
        }
    }

    private bool DetermineIdle()
    {
        return (DateTime.UtcNow.Subtract(_lastActivityTime).TotalSeconds > _checkupPeriod);
    }

    /// <summary>
    /// Determines whether this instance accept the specified server and domain.
    /// </summary>
    /// <param name="serverName">The server name.</param>
    /// <param name="domainName">The domain name.</param>
    /// <returns>
    ///   <c>true</c> if this instance accept the specified server; otherwise, <c>false</c>.
    /// </returns>
    public bool TryAcquire(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            return DetermineAccpetance(serverName, domainName);
        }
    }

    /// <summary>
    /// Release connection and message rate of the specified server and domain
    /// </summary>
    public void Release(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            DecrementOutbound(serverName, domainName);
            DecrementMessageRate(serverName, domainName);
            _lastActivityTime = DateTime.UtcNow;
        }
    }

    private bool DetermineAccpetance(string serverName, string domainName)
    {
        var serverLimit = ExtractServerLimit(serverName);
        int maxPerServerConnection = serverLimit.Item1;
        int maxPerServerConnectionRatePerMinute = serverLimit.Item2;
        int maxPerServerMessageRate = serverLimit.Item3;

        var domainLimit = ExtractDomainLimit(domainName);
        int maxPerDomainConnection = domainLimit.Item1;
        int maxPerDomainConnectionRatePerMinute = domainLimit.Item2;
        int maxPerDomainMessageRate = domainLimit.Item3;

        // Determine whether we exceed the max num when connect to specified server
        if (maxPerServerConnection > 0 && _serverConnectionCounter.GetCount(serverName) >= maxPerServerConnection)
            return false;

        // Determine whether we exceed the connection rate when connect to specified server
        if (maxPerServerConnectionRatePerMinute > 0 && _serverConnectionRate.GetCount(serverName) >= maxPerServerConnectionRatePerMinute)
            return false;

        // Determine whether we exceed the message rate when connect to specified server
        if (maxPerServerMessageRate > 0 && _serverMessageRate.GetCount(serverName) > maxPerServerMessageRate)
            return false;

        // Determine whether we exceed the max num when connect to specified doamin
        if (maxPerDomainConnection > 0 && _domainConnectionCounter.GetCount(domainName) >= maxPerDomainConnection)
            return false;

        // Determine whether we can exceed the max num of all outbound connections
        if (_rate.MaxOutboundConnections > 0 && _domainConnectionCounter.GetTotal() >= _rate.MaxOutboundConnections)
            return false;

        // Determine whether we exceed the connection rate for specified domain
        if (maxPerDomainConnectionRatePerMinute > 0 && _domainConnectionRate.GetCount(domainName) >= maxPerDomainConnectionRatePerMinute)
            return false;

        // Determine whether we exceed the connection rate per minute
        if (_rate.MaxConnectionRatePerMinute > 0 && _domainConnectionRate.GetTotalCount() >= _rate.MaxConnectionRatePerMinute)
            return false;

        // Determine whether we exceed the message rate for srever
        if (maxPerDomainMessageRate > 0 && _domainMessageRate.GetCount(domainName) > maxPerDomainMessageRate)
            return false;

        // Determine whether we exceed the message rate per message
        if (_rate.MessageRateLimit > 0 && _domainMessageRate.GetTotalCount() > _rate.MessageRateLimit)
            return false;

        // Everything is ok, accept it
        _serverConnectionCounter.Increment(serverName);
        _serverConnectionRate.Increment(serverName);
        _domainConnectionCounter.Increment(domainName);
        _domainConnectionRate.Increment(domainName);
        IncrementMessageRate(serverName, domainName);
        return true;
    }

    /// <summary>
    /// Determines whether a message can be sent to the specified server and domain.
    /// </summary>
    /// <param name="serverName">The server name.</param>
    /// <param name="domainName">The domain name.</param>
    /// <returns>
    ///   <c>true</c> if the message is accepted; otherwise, <c>false</c>.
    /// </returns>
    public bool TryAcquireMessage(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            return TryAcquireMessageInternal(serverName, domainName);
        }
    }

    public bool TryAcquireMessageInternal(string serverName, string domainName)
    {
        var serverLimits = ExtractServerLimit(serverName);
        int maxPerServerMessageRate = serverLimits.Item3;

        var domainLimits = ExtractDomainLimit(domainName);
        int maxPerDomainMessageRate = domainLimits.Item3;

        // Determine whether we exceed the message rate when connect to specified server
        if (maxPerServerMessageRate > 0 && _serverMessageRate.GetCount(serverName) > maxPerServerMessageRate)
            return false;

        // Determine whether we exceed the message rate for srever
        if (maxPerDomainMessageRate > 0 && _domainMessageRate.GetCount(domainName) > maxPerDomainMessageRate)
            return false;

        // Determine whether we exceed the message rate per message
        if (_rate.MessageRateLimit > 0 && _domainMessageRate.GetTotalCount() > _rate.MessageRateLimit)
            return false;

        // Record message rate
        IncrementMessageRate(serverName, domainName);
        return true;
    }

    /// <summary>
    /// Adds the connection of the specified server and domain.
    /// </summary>
    public void CommitAcquire(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            IncrementOutbound(serverName, domainName);
            _lastActivityTime = DateTime.UtcNow;
        }
    }

    private void IncrementOutbound(string serverName, string domainName)
    {
        _serverConnectionCounter.Increment(serverName);
        _serverConnectionRate.Increment(serverName);
        _domainConnectionCounter.Increment(domainName);
        _domainConnectionRate.Increment(domainName);
    }

    /// <summary>
    /// Called when outbound close.
    /// </summary>
    public void ReleaseConnections(string serverAdress, string domainName)
    {
        lock (_syncObject)
        {
            DecrementOutbound(serverAdress, domainName);
            _lastActivityTime = DateTime.UtcNow;
        }
    }

    private void DecrementOutbound(string serverName, string domainName)
    {
        _serverConnectionCounter.Decrement(serverName);
        _serverConnectionRate.Decrement(serverName);
        _domainConnectionCounter.Decrement(domainName);
        _domainConnectionRate.Decrement(domainName);
    }

    /// <summary>
    /// Called When outbound fault
    /// </summary>
    /// <param name="serverName">The server name.</param>
    /// <param name="domainName">The domain name.</param>
    public void ReleaseConnectionCount(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            DecrementOutboundConnection(serverName, domainName);
            _lastActivityTime = DateTime.UtcNow;
        }
    }

    private void DecrementOutboundConnection(string serverName, string domainName)
    {
        _serverConnectionCounter.Decrement(serverName);
        _domainConnectionCounter.Decrement(domainName);
    }

    /// <summary>
    /// Called when [outbound connect success].
    /// </summary>
    /// <param name="serverName">The server name.</param>
    /// <param name="domainName">The domain name.</param>
    public void ReplaceConnection(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            DecrementOutbound(serverName, domainName);
            ChangeConnection(serverName, domainName);
            _lastActivityTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Change connections status in totals.
    /// </summary>
    /// <param name="serverName">Name of the server.</param>
    private void ChangeConnection(string serverName, string domainName)
    {
        _serverConnectionCounter.Increment(serverName);
        _serverConnectionRate.Record(serverName);
        _domainConnectionCounter.Increment(domainName);
        _domainConnectionRate.Record(domainName);
    }

    /// <summary>
    /// Adds the message rate of the specified server and domain.
    /// </summary>
    public void AddMessageRate(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            IncrementMessageRate(serverName, domainName);
            _lastActivityTime = DateTime.UtcNow;
        }
    }

    private void IncrementMessageRate(string serverName, string domainName)
    {
        _serverMessageRate.Increment(serverName);
        _domainMessageRate.Increment(domainName);
    }

    /// <summary>
    /// Records the message.
    /// </summary>
    public void RecordMessage(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            if (DateTime.UtcNow.Subtract(_previousMessageRateTime).TotalSeconds > 15)
                _sentMessages = 0;

            _previousMessageRateTime = DateTime.UtcNow;

            ChangeMessageRate(serverName, domainName);

            if (_sentMessages == 0)
                _startPeriod = DateTime.UtcNow;

            _sentMessages++;
            _lastActivityTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Changes the message rate.
    /// </summary>
    private void ChangeMessageRate(string serverName, string domainName)
    {
        DecrementMessageRate(serverName, domainName);
        _serverMessageRate.Record(serverName);
        _domainMessageRate.Record(domainName);
    }

    /// <summary>
    /// Removes the message rate of the specified server and domain.
    /// </summary>
    public void ReleaseMessageRate(string serverName, string domainName)
    {
        lock (_syncObject)
        {
            DecrementMessageRate(serverName, domainName);
            _lastActivityTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Decrements the message rates.
    /// </summary>
    /// <param name="serverName">Name of the server.</param>
    private void DecrementMessageRate(string serverName, string domainName)
    {
        _serverMessageRate.Decrement(serverName);
        _domainMessageRate.Decrement(domainName);
    }
    #endregion

    #region Routine
    /// <summary>
    /// Read individual rule settings, and organize it as formated
    /// </summary>
    private void ReadRoutingRule()
    {
        // Read Individual Domain Limit Rules
        if (_domainRateLimits != null)
        {
            for (int i = 0; i < _domainRateLimits.Length; i++)
            {
                IndividualOutboundRateLimit rule = _domainRateLimits[i];

                // Used for simple domain
                if (rule.Identity.IndexOfAny(@"*?".ToCharArray()) == -1)
                {
                    _domainWhiteRules[rule.Identity] = rule;
                }
                // Used for complex pattern
                else
                {
                    _domainNetworkRules.Add(rule);
                }
            }
        }

        // Read Individual Server Rules
        if (_serverRateLimits != null)
        {
            for (int i = 0; i < _serverRateLimits.Length; i++)
            {
                IndividualOutboundRateLimit rule = _serverRateLimits[i];

                // Used for simple IPAddress representations
                if (rule.Identity.IndexOfAny(@"*?".ToCharArray()) == -1)
                {
                    _serverWhiteRules[rule.Identity] = rule;
                }
                // Used for complex pattern
                else
                {
                    _serverNetworkRules.Add(rule);
                }
            }
        }
    }

    /// <summary>
    ///  extract the specified rule by server name.
    /// </summary>
    /// <param name="serverName">name of server that message blongs to</param>
    /// <returns>IndividualOutboundRateLimit object</returns>
    private IndividualOutboundRateLimit ExtractServerRule(string serverName)
    {
        // Use this part for simple IP addresses match
        if (_serverWhiteRules.ContainsKey(serverName))
            return _serverWhiteRules[serverName];

        // Use this part for complex network pattern match
        foreach (IndividualOutboundRateLimit rule in _serverNetworkRules)
        {
            if (WildcardMatcher.IsMatchIgnoreCase(serverName, rule.Identity))
            {
                return rule;
            }
        }

        // No rule
        return null;
    }

    /// <summary>
    /// Extract rule by domain name
    /// </summary>
    /// <param name="domainName"></param>
    /// <returns></returns>
    private IndividualOutboundRateLimit ExtractDomainRule(string domainName)
    {
        // Use this part for simple domain match
        if (_domainWhiteRules.ContainsKey(domainName))
            return _domainWhiteRules[domainName];

        // Use this part for complex pattern match
        foreach (IndividualOutboundRateLimit rule in _domainNetworkRules)
        {
            if (WildcardMatcher.IsMatchIgnoreCase(domainName, rule.Identity))
            {
                return rule;
            }
        }

        // No rule
        return null;
    }

    /// <summary>
    /// Extract rate limits for specified server
    /// </summary>
    /// <param name="serverName"></param>
    /// <returns></returns>
    private Tuple<int /* MaxPerServerOutboundConnections */,
                  int /* MaxPerServerConnectionRatePerMinute */,
                  int /* MaxPerServerMessageRate */ >
        ExtractServerLimit(string serverName)
    {
        IndividualOutboundRateLimit rule = ExtractServerRule(serverName);
        if (rule != null)
        {
            return Tuple.Create(rule.MaxOutboundConnections,
                                rule.MaxConnectionRatePerMinute,
                                rule.MessageRateLimit);
        }
        return Tuple.Create(_rate.MaxPerServerOutboundConnections,
            _rate.MaxPerServerConnectionRatePerMinute,
            _rate.MaxPerServerMessageRate);
    }

    /// <summary>
    /// Extract rate limits for specified domain
    /// </summary>
    /// <param name="domainName"></param>
    /// <returns></returns>
    private Tuple<int /* MaxPerDomainOutboundConnections */,
                  int /* MaxPerDomainConnectionRatePerMinute */,
                  int /* MaxPerDomainMessageRate */>
        ExtractDomainLimit(string domainName)
    {
        IndividualOutboundRateLimit rule = ExtractDomainRule(domainName);
        if (rule != null)
        {
            return Tuple.Create(rule.MaxOutboundConnections,
                                rule.MaxConnectionRatePerMinute,
                                rule.MessageRateLimit);
        }
        return Tuple.Create(_rate.MaxPerDomainOutboundConnections,
            _rate.MaxPerDomainConnectionRatePerMinute,
            _rate.MaxPerDomainMessageRate);
    }
    #endregion
}
