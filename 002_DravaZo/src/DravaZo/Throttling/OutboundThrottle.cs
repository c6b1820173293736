using System;
using System.Collections.Generic;
using System.Linq;
using DravaZo.Inbound;
using DravaZo.Outbound;
using DravaZo.Throttling;
using DravaZo.User;

class OutboundThrottle
{
    #region Properties

    readonly object _SyncObject = new object();

    DateTime _LastActiveTime = DateTime.UtcNow;

    OutboundConfig _config = new OutboundConfig();


    readonly ClientThrottles _ServerThrottles;
    readonly ClientThrottles _DomainThrottles;

    readonly string _Id;

    bool _useDns;

    #endregion

    #region constructor

    public OutboundThrottle(OutboundConfig config)
    {
        _config = config;
        this._Id = config.Id;
        _ServerThrottles = new ClientThrottles();
        _DomainThrottles = new ClientThrottles();
        Reset();
        _useDns = config.Server.UseDnsMx;
    }
    #endregion

    #region 属性


    public ClientThrottles ServerThrottles
    {
        get { return _ServerThrottles; }
    }

    public ClientThrottles DomainThrottles
    {
        get { return _DomainThrottles; }
    }

    public DateTime LastActivity
    {
        get { return _LastActiveTime; }
        set { _LastActiveTime = value; }
    }

    public string Id
    {
        get { return _Id; }
    }

    #endregion


    #region 配置和重置

    public void Reconfigure(OutboundConfig config)
    {
        lock (_SyncObject)
        {
            _config = config;
            _useDns = config.Server.UseDnsMx;
            Reset();
            _FailedKeys.Clear();
        }
    }

    private void Reset()
    {
        ResetIpLimit();
        ResetDomainLimit();
    }

    private void ResetIpLimit()
    {
        _ServerThrottles.Policy = new ConnectionThrottler(
            _config.Rate.MaxOutboundConnections,
            _config.Rate.MaxPerServerOutboundConnections);

        _ServerThrottles.ConnectionRate = new RateLimiter(
            _config.Rate.MaxConnectionRatePerMinute,
            _config.Rate.MaxPerServerConnectionRatePerMinute);

        _ServerThrottles.MessageRate = new RateLimiter(
            _config.Rate.MessageRateLimit,
            _config.Rate.MaxPerServerMessageRate);




        if (_config.ServerRateLimit == null || _config.ServerRateLimit.Length == 0)
        {
            return;
        }

        List<LimitSetting> list = new List<LimitSetting>();
        List<LimitSetting> list2 = new List<LimitSetting>();
        List<LimitSetting> list3 = new List<LimitSetting>();
        foreach (var item in _config.ServerRateLimit)
        {
            list.Add(new LimitSetting(item.Identity, item.MaxOutboundConnections));
            list2.Add(new LimitSetting(item.Identity, item.MaxConnectionRatePerMinute));
            list3.Add(new LimitSetting(item.Identity, item.MessageRateLimit));
        }
        _ServerThrottles.Policy.SetLimits(list.ToArray());
        _ServerThrottles.ConnectionRate.SetLimits(list2.ToArray());
        _ServerThrottles.MessageRate.SetLimits(list3.ToArray());
    }

    private void ResetDomainLimit()
    {
        _DomainThrottles.Policy = new ConnectionThrottler(
            _config.Rate.MaxOutboundConnections,
            _config.Rate.MaxPerDomainOutboundConnections);

        _DomainThrottles.ConnectionRate = new RateLimiter(
            _config.Rate.MaxConnectionRatePerMinute,
            _config.Rate.MaxPerDomainConnectionRatePerMinute);

        _DomainThrottles.MessageRate = new RateLimiter(
           _config.Rate.MessageRateLimit,
           _config.Rate.MaxPerDomainMessageRate);




        if (_config.DomainRateLimit == null || _config.DomainRateLimit.Length == 0)
        {
            return;
        }

        List<LimitSetting> list = new List<LimitSetting>();
        List<LimitSetting> list2 = new List<LimitSetting>();
        List<LimitSetting> list3 = new List<LimitSetting>();
        foreach (var item in _config.DomainRateLimit)
        {
            list.Add(new LimitSetting(item.Identity, item.MaxOutboundConnections));
            list2.Add(new LimitSetting(item.Identity, item.MaxConnectionRatePerMinute));
            list3.Add(new LimitSetting(item.Identity, item.MessageRateLimit));
        }
        _DomainThrottles.Policy.SetLimits(list.ToArray());
        _DomainThrottles.ConnectionRate.SetLimits(list2.ToArray());
        _DomainThrottles.MessageRate.SetLimits(list3.ToArray());
    }
    #endregion

    #region 并发连接, 连接速率, 消息数量
    bool ReachServerLimit(string ip, bool isConnection) // 连接和邮件数量
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            return false;
        }

        if (isConnection)
        {
            if (ReachFailedKeyLimit(ip))
            {
                return true;
            }

            return _ServerThrottles.Policy.IsLimitReached(ip)
                || _ServerThrottles.ConnectionRate.IsBlocked(ip)
                || _ServerThrottles.MessageRate.IsBlocked(ip);
        }

        return _ServerThrottles.MessageRate.IsBlocked(ip);
    }

    bool ReachDomainLimit(string domain, bool isConnection) // 连接和邮件数量
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return false;
        }

        if (isConnection)
        {
            if (ReachFailedKeyLimit(domain))
            {
                return true;
            }

            return _DomainThrottles.Policy.IsLimitReached(domain)
                || _DomainThrottles.ConnectionRate.IsBlocked(domain)
                || _DomainThrottles.MessageRate.IsBlocked(domain);
        }

        return _DomainThrottles.MessageRate.IsBlocked(domain);
    }
    #endregion

    HashSet<string> _FailedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);


    void AddToFailedKeys(string ip, string domain)
    {
        var key = _useDns ? domain : ip;
        if ( !_FailedKeys.Contains(key) )
        {
            _FailedKeys.Add(key);
        }
    }

    void RemoveFromFailedKeys( string ip, string domain )
    {
        var key = _useDns ? domain : ip;
        _FailedKeys.Remove(key);
    }

    bool ReachFailedKeyLimit( string key )
    {
        if ( _FailedKeys.Contains( key ))
        {
            var co = _useDns? _DomainThrottles.Policy.FindConnection(key) : _ServerThrottles.Policy.FindConnection(key);
            if (co == null)
            {
                return false;
            }

            if (co.MaxConnections > 3 && co.Connections >=3 )
            {
                return true;
            }

        }
        return false;
    }

    #region 内部计数

    bool TryAcquireInternal(string ip, string domain, bool isConnection)
    {
        // 检查额度
        if (ReachServerLimit(ip, isConnection))
        {
            return false;
        }
        if (ReachDomainLimit(domain, isConnection))
        {
            return false;
        }

        if (isConnection)
        {
            // 计数
            OpenConnection(ip, domain);
        }

        HoldMessage(ip, domain);
        return true;
    }

    void OpenConnection(string ip, string domain) 
    {
        _ServerThrottles.Policy.RecordConnection(ip);
        _DomainThrottles.Policy.RecordConnection(domain);
        _ServerThrottles.ConnectionRate.BeginHold(ip);
        _DomainThrottles.ConnectionRate.BeginHold(domain);
    }

    void CommitConnection(string ip, string domain)
    {
        _ServerThrottles.ConnectionRate.CommitHold(ip);
        _DomainThrottles.ConnectionRate.CommitHold(domain);
        _FailedKeys.Remove(_useDns ? domain : ip);
    }

    void ReleaseAllInternal(string ip, string domain)
    {
        CloseConnection(ip, domain);
        CancelConnection(ip, domain);
        CancelMessages(ip, domain);
    }

    void CancelConnection(string ip, string domain)
    {
        if (!_FailedKeys.Contains(_useDns ? domain : ip))
        {
            _FailedKeys.Add(_useDns ? domain : ip);
        }
        _ServerThrottles.ConnectionRate.CancelHold(ip);
        _DomainThrottles.ConnectionRate.CancelHold(domain);
    }

    void CloseConnection(string ip, string domain)
    {
        _ServerThrottles.Policy.Release(ip);
        _DomainThrottles.Policy.Release(domain);
    }

    void HoldMessage(string ip, string domain)
    {
        _ServerThrottles.MessageRate.BeginHold(ip);
        _DomainThrottles.MessageRate.BeginHold(domain);
    }

    void CommitMessage(string ip, string domain)
    {
        _ServerThrottles.MessageRate.CommitHold(ip);
        _DomainThrottles.MessageRate.CommitHold(domain);
    }

    void CancelMessage(string ip, string domain)
    {
        _ServerThrottles.MessageRate.CancelHold(ip);
        _DomainThrottles.MessageRate.CancelHold(domain);
    }

    void CancelMessages(string ip, string domain)
    {
        CancelMessage(ip, domain);
    }

    #endregion

    #region 对外接口

    public bool TryAcquire(string ip, string domain, bool isConnection)
    {
        lock (_SyncObject)
        {
            LastActivity = DateTime.UtcNow;
            return TryAcquireInternal(ip, domain, isConnection);
        }
    }

    public void ReleaseAll(string ip, string domain)
    {
        lock (_SyncObject)
        {
            LastActivity = DateTime.UtcNow;
            ReleaseAllInternal(ip, domain);
        }
    }

    public void ReleaseSession(string ip, string domain)
    {
        lock (_SyncObject)
        {
            LastActivity = DateTime.UtcNow;
            CommitConnection(ip, domain);
            RemoveFromFailedKeys(ip, domain);
        }
    }

    public void ReleaseFailed(string ip, string domain)
    {
        lock (_SyncObject)
        {
            LastActivity = DateTime.UtcNow;
            CloseConnection(ip, domain);
            CancelConnection(ip, domain);
            AddToFailedKeys(ip, domain);
        }
    }

    public void ReleaseConnection(string ip, string domain)
    {
        lock (_SyncObject)
        {
            LastActivity = DateTime.UtcNow;
            CloseConnection(ip, domain);
        }
    }

    public void CommitMessageHold(string ip, string domain)
    {
        lock (_SyncObject)
        {
            LastActivity = DateTime.UtcNow;
            CommitMessage(ip, domain);
            RemoveFromFailedKeys(ip, domain);
        }
    }

    public void CancelMessageHold(string ip, string domain)
    {
        lock (_SyncObject)
        {
            LastActivity = DateTime.UtcNow;
            CancelMessage(ip, domain);
        }
    }

    #endregion

    #region Call by Admin

    public CoConnection[] GetServerConnections()
    {
        lock (_SyncObject)
        {
            return ServerThrottles.Policy.GetConnections();
        }
    }

    public RateCounter[] GetServerConnectionRates()
    {
        lock (_SyncObject)
        {
            return ServerThrottles.ConnectionRate.GetSnapshot();
        }
    }

    public RateCounter[] GetServerMessageRates()
    {
        lock (_SyncObject)
        {
            return ServerThrottles.MessageRate.GetSnapshot();
        }
    }

    public CoConnection[] GetDomainConnections()
    {
        lock (_SyncObject)
        {
            return DomainThrottles.Policy.GetConnections();
        }
    }

    public RateCounter[] GetDomainConnectionRates()
    {
        lock (_SyncObject)
        {
            return DomainThrottles.ConnectionRate.GetSnapshot();
        }
    }

    public RateCounter[] GetDomainMessageRates()
    {
        lock (_SyncObject)
        {
            return DomainThrottles.MessageRate.GetSnapshot();
        }
    }

    #endregion
}
