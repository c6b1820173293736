using System;
using System.Collections.Generic;
using DravaZo.Inbound;

/// <summary>
/// Represent all rate limit for inbound connection
/// </summary>
internal class InboundLimiter
{
    #region Fields

    /// <summary>
    /// Synchronized access this object
    /// </summary>
    private object _syncObject = new object();

    /// <summary>
    /// Inbound connection limits
    /// </summary>
    private InboundLimit _limitSettings;

    /// <summary>
    /// Rules applied to server connections
    /// </summary>
    private InboundLimitRule[] _serverRuleSettings;

    /// <summary>
    /// Rules applied to client connections
    /// </summary>
    private InboundLimitRule[] _clientRuleSettings;

    /// <summary>
    /// Connection Count for each server
    /// </summary>
    private KeyCounter _serverConnectionCounter = new KeyCounter();

    /// <summary>
    /// Connection Count for each client
    /// </summary>
    private KeyCounter _clientConnectionCounter = new KeyCounter();

    /// <summary>
    /// Message Rate for each server
    /// </summary>
    private RateCounter2 _serverRate = new RateCounter2();

    /// <summary>
    /// Message Rate for each client
    /// </summary>
    private RateCounter2 _clientRate = new RateCounter2();

    #region Rules

    /// <summary>
    /// Rule for simple server network
    /// </summary>
    private Dictionary<string, InboundLimitRule> _serverRules = new Dictionary<string, InboundLimitRule>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rule for complex server network pattern
    /// </summary>
    private List<InboundLimitRule> _serverNetworkRules = new List<InboundLimitRule>();

    /// <summary>
    /// Rule for simple client network
    /// </summary>
    private Dictionary<string, InboundLimitRule> _clientRules = new Dictionary<string, InboundLimitRule>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rule for complex client network pattern
    /// </summary>
    private List<InboundLimitRule> _clientNetworkRules = new List<InboundLimitRule>();
    #endregion
    #endregion

    #region Properies
    /// <summary>
    /// Connection Count for each server
    /// </summary>
    public KeyCounter ActiveConnections
    {
        get { return _serverConnectionCounter; }
        set { _serverConnectionCounter = value; }
    }
    /// <summary>
    /// Connection Count for each client
    /// </summary>
    public KeyCounter RuleConnections
    {
        get { return _clientConnectionCounter; }
        set { _clientConnectionCounter = value; }
    }
    /// <summary>
    /// Message Rate for each server
    /// </summary>
    public RateCounter2 MessageRates
    {
        get { return _serverRate; }
        set { _serverRate = value; }
    }
    /// <summary>
    /// Message Rate for each client
    /// </summary>
    public RateCounter2 RuleMessageRates
    {
        get { return _clientRate; }
        set { _clientRate = value; }
    }
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes this instance.
    /// </summary>
    /// <param name="config">The inbound config.</param>
    /// <exception cref="System.ArgumentNullException">config</exception>
    public InboundLimiter(InboundConfig config)
    {
        if (config == null)
            throw new ArgumentNullException("config");

        // Backup settings
        _limitSettings = config.Limit;
        _serverRuleSettings = config.LimitRules;
        _clientRuleSettings = config.LimitRules;

        // Read Rules
        ReadRounteRules();
    }

    #endregion

    #region Members
    /// <summary>
    /// Determine whether we can accept new connection
    /// </summary>
    /// <param name="networkAdress">Address of the connecting server</param>
    /// <returns></returns>
    public Tuple<bool /* accept or not */, bool /* total exceeded or single ip exceeded */> TryAddConnection(string networkAdress)
    {
        lock (_syncObject)
        {
            bool accept = true, totalExceeded = false;

            // Determine whether we exceed max connection count
            if (_limitSettings.MaxConnection > 0 &&
                ActiveConnections.GetTotal() >= _limitSettings.MaxConnection)
            {
                accept = false;
                totalExceeded = true;
                return Tuple.Create(accept, totalExceeded);
            }

            // Determine whether we exceed single ip max connection count
            int connectionLimit = ExtractConnectionLimit(networkAdress);
            if (connectionLimit > 0 &&
                ActiveConnections.GetCount(networkAdress) >= connectionLimit)
            {
                accept = false;
                totalExceeded = false;
                return Tuple.Create(accept, totalExceeded);
            }

            ActiveConnections.Increment(networkAdress);
            return Tuple.Create(accept, totalExceeded);
        }
    }

    /// <summary>
    /// Determine whether we can accept new client connection
    /// </summary>
    /// <returns></returns>
    public bool TryAddRuleConnection(string ipAddress)
    {
        lock (_syncObject)
        {
            // Determine whether we exceed max connection
            int limit = ExtractClientConnectionLimit(ipAddress);

            if (limit <= 0)
                return true;

            if (RuleConnections.GetCount(ipAddress) >= limit)
                return false;

            // Accept connection
            RuleConnections.Increment(ipAddress);
            return true;
        }
    }

    /// <summary>
    /// Called when connection closed
    /// </summary>
    public void ReleaseConnection(string ipAddress)
    {
        lock (_syncObject)
        {
            ActiveConnections.Decrement(ipAddress);
        }
    }

    /// <summary>
    /// Called when client connection closed
    /// </summary>
    public void ReleaseRuleConnection(string ipAddress)
    {
        lock (_syncObject)
        {
            RuleConnections.Decrement(ipAddress);
        }
    }

    /// <summary>
    /// Determine whether we can accept rate of message
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    public Tuple<bool /* accept or not */, bool /* total exceeded or single ip exceeded */> TryAddMessage(string ipAddress)
    {
        lock (_syncObject)
        {
            bool accept = true, totalExceeded = false;

            // Determine whether we exceed max message rate
            if (_limitSettings.MessageRate > 0 && MessageRates.GetTotalCount() >= _limitSettings.MessageRate)
            {
                accept = false;
                totalExceeded = true;
                return Tuple.Create(accept, totalExceeded);
            }

            // Determine whether we exceed single ip max message rate
            int rateLimit = ExtractMessageRateLimit(ipAddress);

            if (rateLimit > 0 && MessageRates.GetCount(ipAddress) >= rateLimit)
            {
                accept = false;
                totalExceeded = false;
                return Tuple.Create(accept, totalExceeded);
            }

            // Record messages
            MessageRates.Record(ipAddress);
            return Tuple.Create(accept, totalExceeded);
        }
    }

    /// <summary>
    /// Determine whether we can accept rate of message for client rules
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    public Tuple<bool /* accept or not */, bool /* total exceeded or single ip exceeded */> TryAddRuleMessage(string ipAddress)
    {
        lock (_syncObject)
        {
            bool accept = true, totalExceeded = false;

            // Determine whether we exceed max message rate
            if (_limitSettings.MessageRate > 0 && RuleMessageRates.GetTotalCount() >= _limitSettings.MessageRate)
            {
                accept = false;
                totalExceeded = true;
                return Tuple.Create(accept, totalExceeded);
            }

            // Determine whether we exceed the client rule message rate
            int rateLimit = ExtractClientMessageRateLimit(ipAddress);

            if (rateLimit > 0 && RuleMessageRates.GetCount(ipAddress) >= rateLimit)
            {
                accept = false;
                totalExceeded = false;
                return Tuple.Create(accept, totalExceeded);
            }

            // Record messages
            RuleMessageRates.Record(ipAddress);
            return Tuple.Create(accept, totalExceeded);
        }
    }
    #endregion

    #region Routine

    /// <summary>
    /// Read individual rule settings, and organize it as formated
    /// </summary>
    private void ReadRounteRules()
    {
        // Read Server Rules
        if (_serverRuleSettings != null)
        {
            for (int i = 0; i < _serverRuleSettings.Length; i++)
            {
                InboundLimitRule rule = _serverRuleSettings[i];

                // Used for simple IPAddress representations
                if (rule.Identity.IndexOfAny(@"*?/".ToCharArray()) == -1)
                {
                    _serverRules[rule.Identity] = rule;
                }
                // Used for complex pattern
                else
                {
                    _serverNetworkRules.Add(rule);
                }
            }
        }

        // Read Client Rules
        if (_clientRuleSettings != null)
        {
            for (int i = 0; i < _clientRuleSettings.Length; i++)
            {
                InboundLimitRule rule = _clientRuleSettings[i];

                // Use this part for simple IP addresses match
                if (rule.Identity.IndexOfAny(@"*?".ToCharArray()) == -1)
                {
                    _clientRules[rule.Identity] = rule;
                }
                else
                {
                    _clientNetworkRules.Add(rule);
                }
            }
        }
    }
    /// <summary>
    ///  extract the specified rule by server ip address.
    /// </summary>
    /// <param name="ipAddress">ip address of server that message blongs to</param>
    /// <returns>InboundLimitRule object</returns>
    private InboundLimitRule ExtractRule(string ipAddress)
    {
        // Use this part for simple IP addresses match
        if (_serverRules.ContainsKey(ipAddress))
            return _serverRules[ipAddress];

        // Use this part for complex network pattern match
        foreach (InboundLimitRule rule in _serverNetworkRules)
        {
            AddressFilter networkObject = new AddressFilter(rule.Identity);
            if (networkObject.Matches(ipAddress))
            {
                return rule;
            }
        }

        // No rule
        return null;
    }

    /// <summary>
    /// Extract rule by client ip network
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    private InboundLimitRule ExtractClientRule(string ipAddress)
    {
        // Use this part for simple IP addresses match
        if (_clientRules.ContainsKey(ipAddress))
            return _clientRules[ipAddress];

        // Use this part for complex network pattern match
        foreach (InboundLimitRule rule in _clientNetworkRules)
        {
            if (WildcardMatcher.IsMatchIgnoreCase(ipAddress, rule.Identity))
            {
                return rule;
            }
        }

        // No rule
        return null;
    }

    /// <summary>
    /// Extract connection limit for specified subnet
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    private int ExtractConnectionLimit(string ipAddress)
    {
        InboundLimitRule rule = ExtractRule(ipAddress);
        if (rule != null)
            return rule.MaxConnection;

        return _limitSettings.MaxConnectionPerIPAddress;
    }

    /// <summary>
    /// Extract client connection limit for specified ip address
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    private int ExtractClientConnectionLimit(string ipAddress)
    {
        InboundLimitRule rule = ExtractClientRule(ipAddress);
        if (rule != null)
            return rule.MaxConnection;

        return 0;
    }

    /// <summary>
    /// Extract message rate limit for specified subnet
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    private int ExtractMessageRateLimit(string ipAddress)
    {
        InboundLimitRule rule = ExtractRule(ipAddress);
        if (rule != null)
            return rule.MessageRateLimit;

        return _limitSettings.MessageRatePerIPAddress;
    }

    /// <summary>
    /// Extract client rate limit for specified ip address
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    private int ExtractClientMessageRateLimit(string ipAddress)
    {
        InboundLimitRule rule = ExtractClientRule(ipAddress);
        if (rule != null)
            return rule.MessageRateLimit;

        return 0;
    }
    #endregion
}
