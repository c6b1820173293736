using DravaZo.Inbound;
using DravaZo.Throttling;
using DravaZo.User;
using System.Collections.Generic;

class InboundThrottle
{
    readonly string _Id;

    public string Id
    {
        get { return _Id; }
    }

    object _SyncObject = new object();

    InboundConfig _config;
    RateLimiter _UnlimitedCounters;
    RateLimiter _MessageRate;
    ConnectionThrottler _ConnectionLimiter;

    public RateLimiter UnlimitedCounters
    {
        get { return _UnlimitedCounters; }
        set { _UnlimitedCounters = value; }
    }

    public RateLimiter MessageRate
    {
        get { return _MessageRate; }
        set { _MessageRate = value; }
    }

    public ConnectionThrottler ConnectionLimiter
    {
        get { return _ConnectionLimiter; }
        private set { _ConnectionLimiter = value; }
    }

    public InboundThrottle(InboundConfig config)
    {
        this._Id = config.Id;
        this._config = config;
        NewConnectionLimitation();
        NewMessageLimitation();
    }
    public void Reconfigure(InboundConfig config)
    {
        lock (_SyncObject)
        {
            this._config = config;
            NewConnectionLimitation();
            NewMessageLimitation();
        }
    }

    /// <summary>
    /// 重置 RateLimiter
    /// </summary>
    private void NewMessageLimitation()
    {
        UnlimitedCounters = new RateLimiter(0, 0);
        MessageRate = new RateLimiter(_config.Limit.MessageRate, _config.Limit.MessageRatePerIPAddress);

        if (_config.LimitRules == null || _config.LimitRules.Length == 0)
        {
            return;
        }

        List<LimitSetting> list = new List<LimitSetting>();
        foreach (var item in _config.LimitRules)
        {
            list.Add(new LimitSetting(item.Identity, item.MessageRateLimit));
        }

        MessageRate.SetLimits(list.ToArray());
    }

    /// <summary>
    /// 重置 ConnectionThrottler
    /// </summary>
    private void NewConnectionLimitation()
    {
        ConnectionLimiter = new ConnectionThrottler(_config.Limit.MaxConnection, _config.Limit.MaxConnectionPerIPAddress);

        if (_config.LimitRules == null || _config.LimitRules.Length == 0)
        {
            return;
        }

        List<LimitSetting> list = new List<LimitSetting>();
        foreach (var item in _config.LimitRules)
        {
            list.Add(new LimitSetting(item.Identity, item.MaxConnection));
        }


        ConnectionLimiter.SetLimits(list.ToArray());
    }

    public AcceptableResult TryAcquireConnection(System.Net.IPEndPoint endPoint)
    {
        lock (_SyncObject)
        {
            return ConnectionLimiter.TryAcquire(endPoint);
        }
    }
    public AcceptableResult TryAcquireMessage(string from)
    {
        lock (_SyncObject)
        {
            if (MessageRate.IsGlobalBlocked())
            {
                return new AcceptableResult(true);
            }

            if (MessageRate.IsKeyBlocked(from))
            {
                return new AcceptableResult(false, true);
            }

            MessageRate.BeginHold(from);

            return new AcceptableResult(false, false);
        }
    }
    public void CommitMessageHold(string from)
    {
        lock (_SyncObject)
        {
            MessageRate.CommitHold(from);
        }
    }
    public void CancelMessageHold(string from)
    {
        lock (_SyncObject)
        {
            MessageRate.CancelHold(from);
        }
    }

    public AcceptableResult TryBeginUserHold(string user)
    {
        lock (_SyncObject)
        {
            UserConfig config = UserProvider.GetUser(user);
            if (config == null)
            {
                return new AcceptableResult(false, false);
            }

            if (config.DailyRate.ReachMax())
            {
                return new AcceptableResult(true);
            }

            if (config.MinuteRate.ReachMax())
            {
                return new AcceptableResult(false, true);
            }

            config.DailyRate.BeginHold();
            config.MinuteRate.BeginHold();

            return new AcceptableResult(false, false);
        }
    }

    public void CommitUserHold(string user)
    {
        lock (_SyncObject)
        {
            UserConfig config = UserProvider.GetUser(user);
            if (config == null)
            {
                return;
            }

            config.DailyRate.CommitHold();
            config.MinuteRate.CommitHold();
        }
    }

    public void CancelUserHold(string user)
    {
        lock (_SyncObject)
        {
            UserConfig config = UserProvider.GetUser(user);
            if (config == null)
            {
                return;
            }

            config.DailyRate.CancelHold();
            config.MinuteRate.CancelHold();
        }
    }

    public void ReleaseConnection(System.Net.IPEndPoint endPoint)
    {
        lock (_SyncObject)
        {
            ConnectionLimiter.Release(endPoint);
        }
    }

    public void ResetConnections()
    {
        lock (_SyncObject)
        {
            ConnectionLimiter.Reset();
        }
    }

    public CoConnection[] GetConnections()
    {
        lock (_SyncObject)
        {
            return ConnectionLimiter.GetConnections();
        }
    }

    public RateCounter[] GetUserRates()
    {
        return UserProvider.GetRateCounters();
    }

    public RateCounter[] GetMessageRates()
    {
        lock (_SyncObject)
        {
            return MessageRate.GetSnapshot();
        }
    }
}
