using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using DravaZo.Inbound;
using DravaZo.Statistic;

/// <summary>
/// An instance represents a mail connector that accepts connections from inbound.
/// </summary>
internal class InboundConnector
{
    private string _id;
    private bool _isRunning;
    private InStatistic _statistic;
    private InboundThrottle _gate;
    private SessionTranscript _transcript;
    /// <summary>
    /// Set when the accept loop is asked to stop
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Set when the accept loop has exited
    /// </summary>
    private bool _exited;

    public string Id
    {
        get
        {
            return _id;
        }
        private set
        {
            _id = value;
        }
    }
    
    public DravaZo.Inbound.InboundConfig Config { get; set; }
    
    public bool IsRunning
    {
        get
        {
            return _isRunning;
        }
        private set
        {
            _isRunning = value;
        }
    }
    
    public string Status
    {
        get
        {
            return _status;
        }
        set
        {
            _status = value;
        }
    }
    
    private List<ListenerEntry> Listeners
    {
        get
        {
            return _listeners;
        }
        set
        {
            _listeners = value;
        }
    }
    
    public InStatistic Statistic
    {
        get
        {
            return _statistic;
        }
        set
        {
            _statistic = value;
        }
    }
    
    public InboundThrottle Gate
    {
        get
        {
            return _gate;
        }
        set
        {
            _gate = value;
        }
    }
    
    public SessionTranscript Transcript
    {
        get
        {
            return _transcript;
        }
        set
        {
            _transcript = value;
        }
    }
    
    public InboundConnectorStatus GetStatus()
    {
        return new InboundConnectorStatus{IsRunning = IsRunning, Status = Status, Config = Config};
    }
    
    private string _status = "Stopped";
    /// <summary>
    /// Context of each listener.
    /// </summary>        
    private List<ListenerEntry> _listeners = new List<ListenerEntry>();
    /// <summary>
    /// Keeping track of all inbound connections
    /// </summary>
    private HashSet<SmtpSession> Inbounds = new HashSet<SmtpSession>();
    /// <summary>
    /// Used as a synchronization for interlocking Inbounds list
    /// </summary>
    private object lock_inbounds = new object();
    /// <summary>
    /// Create an mail connector from config.
    /// </summary>
    /// <param name="config"></param>
    public InboundConnector(InboundConfig config)
    {
        this.Id = config.Id;
        Statistic = new InStatistic();
        Gate = new InboundThrottle(config);
        Transcript = new SessionTranscript();
        this.Config = config;
    }
    /// <summary>
    /// Start listening for inbound connections.
    /// </summary>
    public void Start()
    {
        if (IsRunning)
        {
            return;
        }
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
        LoadCertificate(Config.Certificate);
        bool error = false;
        /// Enable configuration
        Config.IsEnabled = true;
        error = !CreateListeners(Config.Addresses, false);
        if (!error)
        {
            error = !CreateListeners(Config.SslAddresses, true);
        }
        if (!error && Listeners.Count == 0)
        {
            Status = "No IP address specified for listening";
            return;
        }
        foreach (ListenerEntry listener in Listeners)
        {
            if (error)
            {
                break;
            }
            try
            {
                logger.LogDebug(string.Format("* Start listener at {0} - {1}", listener._Listener.LocalEndpoint.ToString(), Config.Id));
                listener._Listener.Start(5);
            }
            catch (Exception ex)
            {
                Status = string.Format("Stopped - Failed to listen at {0}; {1}", listener._Listener.LocalEndpoint.ToString(), ex.Message);
                logger.LogError(Status);
                error = true;
                break;
            }
        }
        if (error)
        {
            logger.LogDebug("Stop all listeners due to error occurred.");
            foreach (ListenerEntry listener in Listeners)
            {
                listener._Listener.Stop();
            }
            Listeners.Clear();
            return;
        }
        _stopRequested = false;
        _exited = false;
        Thread t = new Thread(this.IncomingConnectionCoreLogic);
        t.Start();
        IsRunning = true;
        Status = "Running";
        logger.LogDebug("All listeners are running.");
    }
    /// <summary>
    /// Stop listening for inbound connections.
    /// </summary>
    public void Stop()
    {
        _stopRequested = true;
        Gate.ResetConnections();
        if (IsRunning)
        {
            /// Wait till all listener stops before setting
            /// Config to disable                
            while (!_exited)
            {
                System.Threading.Thread.Sleep(100);
            }
        }
        else
        {
            _exited = true;
        }
        /// Disable configuration
        Config.IsEnabled = false;
        IsRunning = false;
        Status = "Stopped";
    }
    /// <summary>
    /// Load the SSL certificate to make it ready for use.
    /// </summary>
    /// <param name="cert"></param>
    void LoadCertificate(InboundSslCertificate cert)
    {
        if (cert == null || string.IsNullOrEmpty(cert.Thumbprint) || string.IsNullOrEmpty(cert.StoreName))
        {
            return;
        }
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
        try
        {
            logger.LogDebug(string.Format("* Loading SSL certificate {0}", cert.Thumbprint));
            CertificateRegistry.Register(cert);
        }
        catch (Exception ex)
        {
            logger.LogError(string.Format("Failed to load certificate - {0}", ex.Message));
        }
    }
    /// <summary>
    /// Create TcpListener with specified endpoint configurations.
    /// </summary>
    /// <param name="endpoints"></param>
    /// <returns></returns>
    bool CreateListeners(InboundEndPoint[] endpoints, bool useSsl)
    {
        if (endpoints == null)
        {
            return true;
        }
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
        foreach (InboundEndPoint endpoint in endpoints)
        {
            try
            {
                /// Support localhost and wildcard addresses
                if (!string.IsNullOrEmpty(endpoint.Address) && string.Compare(endpoint.Address, "localhost", true) == 0)
                {
                    TcpListener ipv4Listener = new TcpListener(IPAddress.Loopback, endpoint.Port);
                    Listeners.Add(new ListenerEntry(ipv4Listener, useSsl));
                    TcpListener ipv6Listener = new TcpListener(IPAddress.IPv6Loopback, endpoint.Port);
                    Listeners.Add(new ListenerEntry(ipv6Listener, useSsl));
                }
                else if (!string.IsNullOrEmpty(endpoint.Address) && endpoint.Address[0]=='*')
                {
                    TcpListener ipv4Listener = new TcpListener(IPAddress.Any, endpoint.Port);
                    Listeners.Add(new ListenerEntry(ipv4Listener, useSsl));
                    TcpListener ipv6Listener = new TcpListener(IPAddress.IPv6Any, endpoint.Port);
                    Listeners.Add(new ListenerEntry(ipv6Listener, useSsl));
                }
                else
                {
                    TcpListener listener = new TcpListener(IPAddress.Parse(endpoint.Address), endpoint.Port);
                    Listeners.Add(new ListenerEntry(listener, useSsl));
                }
            }
            catch(Exception ex)
            {
                Status = string.Format("Stopped - Failed to create at {0}:{1}; {2}", endpoint.Address, endpoint.Port, ex.Message);
                logger.LogError(Status);
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Stop all listeners.
    /// </summary>
    void DoCleanup()
    {
        for (int i = 0; i < Listeners.Count; i++)
        {
            try
            {
                Listeners[i]._Listener.Stop();
            }
            catch { }
        }
        Listeners.Clear();
        this._exited = true;
        IsRunning = false;
    }
    /// <summary>
    /// Abort the active sessions from the IP address given as the first argument.
    /// </summary>
    public void AbortSessionsByIp(string[] arguments)
    {
        lock (lock_inbounds)
        {
            foreach (SmtpSession inbound in Inbounds)
            {
                inbound.AbortByIp(arguments);
            }
        }
    }
    /// <summary>
    /// Abort all active sessions.
    /// </summary>
    public void AbortAllSessions()
    {
        lock (lock_inbounds)
        {
            foreach (SmtpSession inbound in Inbounds)
            {
                inbound.Abort();
            }
        }
    }
    /// <summary>
    /// Get the dialogs of all active sessions together with the completed ones.
    /// </summary>
    /// <returns></returns>
    public string[] GetDialogs()
    {
        lock (lock_inbounds)
        {
            Transcript.ClearCompletedDialogs();
            foreach (SmtpSession inbound in Inbounds)
            {
                Transcript.AddCompletedDialog(inbound.GetDialog());
            }
        }
        return Transcript.GetLines();
    }
    /// <summary>
    /// Keep track of future connection usage
    /// </summary>
    /// <param name="inbound"></param>
    void AddConnection(SmtpSession inbound)
    {
        lock (lock_inbounds)
        {
            Inbounds.Add(inbound);
        }
    }
    /// <summary>
    /// Remove the earlier added connection
    /// </summary>
    /// <param name="inbound"></param>
    void RemoveConnection(SmtpSession inbound)
    {
        lock (lock_inbounds)
        {
            Transcript.AddEntry(inbound.GetDialog());
            Inbounds.Remove(inbound);
        }
    }
    /// <summary>
    /// Method process receive incoming SMTP request and to be run inside a thread
    /// </summary>
    private void IncomingConnectionCoreLogic()
    {
        try
        {
            /// Create Wait Handler for each listener
            /// This will be used for WAIT to get 
            /// incoming request
            IAsyncResult[] results = new IAsyncResult[Listeners.Count];
            for (int i = 0; i < Listeners.Count; i++)
            {
                results[i] = Listeners[i]._Listener.BeginAcceptSocket(null, null);
            }
            WaitHandle[] handles = new WaitHandle[results.Length];
            for (int i = 0; i < results.Length; i++)
            {
                handles[i] = results[i].AsyncWaitHandle;
            }
            /// Get into WAIT loop until stop is requested
            while (!_stopRequested)
            {
                /// Wait for 100 msc
                int result = WaitHandle.WaitAny(handles, 100);
                if (result != WaitHandle.WaitTimeout)
                {
                    ListenerEntry state = Listeners[result];
                    Socket socket = null;
                    try { socket = state._Listener.EndAcceptSocket(results[result]); }
                    catch (SocketException) { }
                    /// Process the connection on another asynchronous thread
                    if (socket != null) Task.Run(async delegate
                    {
                        SmtpSession inbound = new SmtpSession(socket, state._UseSSL, this);
                        this.AddConnection(inbound);
                        await inbound.Start();
                        this.RemoveConnection(inbound);
                    });
                    /// Restart listener
                    results[result] = Listeners[result]._Listener.BeginAcceptSocket(null, null);
                    handles[result] = results[result].AsyncWaitHandle;
                }
            }
        }
        catch (Exception ex)
        {
            if (!_stopRequested)
            {
                Status = string.Format("{0} Stopped - {1}", Config.Id, ex.Message);
            }
        }
        DoCleanup();
    }
}
