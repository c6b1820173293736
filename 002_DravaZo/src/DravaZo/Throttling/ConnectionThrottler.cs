using System;
using System.Collections.Generic;
using DravaZo.Throttling;

class ConnectionThrottler
{
    #region Properties

    public int MaxTotalConnections { get; private set; } // global: max connections

    public int MaxConnectionsPerAddress { get; private set; } // default: max connections per IP address

    public int ActiveConnections { get; private set; } // global: total connections count

    DateTime _LastActivity = DateTime.UtcNow;

    public DateTime LastActivity
    {
        get { return _LastActivity; }
        private set { _LastActivity = value; }
    }

    private Dictionary<string, CoConnection> CoDic = new Dictionary<string, CoConnection>(StringComparer.Ordinal); // individual: connections

    private Dictionary<string, int> MaxConnectionsDic = new Dictionary<string, int>(StringComparer.Ordinal); // per IP

    #endregion

    // constructors

    #region Construction

    public ConnectionThrottler(int maxConnections, int maxConnectionsDefault)
    {
        MaxTotalConnections = maxConnections;
        MaxConnectionsPerAddress = maxConnectionsDefault;
    }

    public ConnectionThrottler(int maxConnections, int maxConnectionsDefault, LimitSetting[] settings)
    {
        MaxTotalConnections = maxConnections;
        MaxConnectionsPerAddress = maxConnectionsDefault;

        SetRules(settings);
    }

    public void SetLimits(LimitSetting[] settings)
    {
        SetRules(settings);
    }

    #endregion

    #region Check

    public bool IsLimitReached(string identifer)
    {
        // Zero or negative MaxTotalConnections means no global cap.
        if (MaxTotalConnections > 0 && ActiveConnections >= MaxTotalConnections) // global
        {
            return true; 
        }

        CoConnection co = FindConnection(identifer);

        // An identifier not yet tracked has no connections, so only the global limit can block it.
        if (co == null)
        {
            return false;
        }

        if (co.MaxConnections > 0 && co.Connections >= co.MaxConnections)
        {
            return true;
        }

        return false;
    }

    public void RecordConnection(string identifer)
    {
        // Counts the connection without checking any limit, and creates the entry if absent.
        GetOrSetCoConnectionsInternal(identifer).Connections++;
        ActiveConnections++;

        LastActivity = DateTime.UtcNow;
    }

    #endregion

    #region Rules

    private void SetRules(LimitSetting[] settings)
    {
        // Clearing first drops old rules. Entries already tracked and not listed keep their
        // earlier MaxConnections. For a duplicate identifier the last setting wins.
        MaxConnectionsDic.Clear();

        if (settings == null || settings.Length == 0)
        {
            return;
        }

        foreach (var rule in settings)
        {
            MaxConnectionsDic[rule.Identifier] = rule.MaxValue;
        }

        foreach (var rule in settings)
        {
            // Only tracked entries are updated here. New ones read MaxConnectionsDic when they are
            // created.
            if (CoDic.ContainsKey(rule.Identifier))
            {
                CoDic[rule.Identifier].MaxConnections = rule.MaxValue;
            }
        }
    }
    #endregion

    #region Connection

    public AcceptableResult TryAcquire(string identifer)
    {
        return AcceptConnectionInternel(identifer);
    }

    public AcceptableResult TryAcquire(System.Net.IPEndPoint ipEndPoint)
    {
        // A null endpoint becomes an empty identifier, which is accepted without being counted.
        return AcceptConnectionInternel(ipEndPoint == null ? string.Empty : ipEndPoint.Address.ToString());
    }

    public void Release(string identifer)
    {
        CloseConnectionInternel(identifer);
    }

    public void Release(System.Net.IPEndPoint ipEndPoint)
    {
        CloseConnectionInternel(ipEndPoint == null ? string.Empty : ipEndPoint.Address.ToString());
    }

    private AcceptableResult AcceptConnectionInternel(string identifer)
    {
        // A null or empty identifier is accepted and not counted anywhere.
        if (string.IsNullOrEmpty(identifer))
        {
            return new AcceptableResult(false);
        }

        // Checked before the entry is created, so a global rejection adds nothing to CoDic.
        if (MaxTotalConnections > 0 && ActiveConnections >= MaxTotalConnections)
        {
            return new AcceptableResult(true);
        }

        CoConnection co;

        if (CoDic.ContainsKey(identifer))
        {
            co = CoDic[identifer];
        }
        else
        {
            // The limit is fixed when the entry is created. Later only SetRules can change it.
            int maxConnections = GetMaxConnections(identifer);
            co = new CoConnection(identifer, maxConnections);
            CoDic[identifer] = co;
        }

        // With a per-address limit of 2 and 2 open, a third attempt returns ReachIndividualLimit.
        if (co.MaxConnections > 0 && co.Connections >= co.MaxConnections)
        {
            return new AcceptableResult(false, true);
        }

        co.Connections++;
        ActiveConnections++;
        LastActivity = DateTime.UtcNow;

        return new AcceptableResult(false, false);
    }

    private void CloseConnectionInternel(string identifer)
    {
        if (string.IsNullOrEmpty(identifer))
        {
            return;
        }

        // The global count drops even when the identifier is unknown or already at zero.
        if (CoDic.ContainsKey(identifer) && CoDic[identifer].Connections > 0)
        {
            CoDic[identifer].Connections--;
        }

        // can only descrease length to zero, not less than 0
        if (ActiveConnections > 0)
        {
            ActiveConnections--;
        }

        LastActivity = DateTime.UtcNow;
    }

    int GetMaxConnections(string identifer)
    {
        if (!MaxConnectionsDic.ContainsKey(identifer))
        {
            return MaxConnectionsPerAddress;
        }

        return MaxConnectionsDic[identifer];
    }
    #endregion

    #region Call by Admin

    public CoConnection[] GetConnections()
    {
        return GetCoConnections();
    }

    public CoConnection FindConnection(string identifer)
    {
        // A null identifier throws from the dictionary lookup.
        if (!CoDic.ContainsKey(identifer))
        {
            return null;
        }
        return CoDic[identifer];
    }

    public CoConnection GetOrCreateConnection(string identifer)
    {
        return GetOrSetCoConnectionsInternal(identifer);
    }

    private CoConnection GetOrSetCoConnectionsInternal(string identifer)
    {
        if (CoDic.ContainsKey(identifer))
        {
            return CoDic[identifer];
        }

        var co = new CoConnection(identifer, GetMaxConnections(identifer));
        CoDic.Add(identifer, co);
        return co;
    }

    public void Reset()
    {
        // Clears only the per-identifier entries. ActiveConnections and the rules remain.
        CoDic.Clear();
    }

    #endregion
    
    #region Internal

    CoConnection[] GetCoConnections()
    {
        var list = new List<CoConnection>();
        foreach (var item in CoDic.Values)
        {
            // Entries with zero connections are left out.
            if (item.Connections > 0)
            {
                list.Add(item);
            }
        }
        // Sorts by most connections first. Ties have no fixed order.
        list.Sort((x, y) =>
        {
            if ( x.Connections == y.Connections )
            {
                return 0;
            }

            if (x.Connections >= y.Connections)
            {
                return -1;
            }

            return 1;
        });

        // The first element is always the aggregate row.
        var total = new CoConnection("Total", MaxTotalConnections) {Connections = ActiveConnections};
        list.Insert(0, total);

        return list.ToArray();
    }
    #endregion
}
