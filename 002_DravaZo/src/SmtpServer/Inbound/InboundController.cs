using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravaZo.Inbound;
using DravaZo.Statistic;
using DravaZo.Throttling;
using Newtonsoft.Json;

/// <summary>
/// Static facade over the receive connectors (InboundConnector); their configs are kept in AppPaths.ReceiveConnectorsFile.
/// </summary>
internal class InboundController
{
    private static readonly object _sync = new object();
    private static Dictionary<string, InboundConnector> _connectors = new Dictionary<string, InboundConnector>(StringComparer.OrdinalIgnoreCase);

    public static void Start()
    {
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
        try
        {
            logger.LogInfo(string.Format("Checking inbound configuration folder: {0}", AppPaths.InboundConfigFolder));
            if (!Directory.Exists(AppPaths.InboundConfigFolder))
            {
                logger.LogInfo("Folder doesn't exist, create it ...");
                Directory.CreateDirectory(AppPaths.InboundConfigFolder);
            }

            logger.LogInfo(string.Format("Checking inbound configuration file: {0}", AppPaths.ReceiveConnectorsFile));
            if (!File.Exists(AppPaths.ReceiveConnectorsFile))
            {
                logger.LogInfo("File doesn't exist, create a default Receive Connector ...");
                InboundConfig config = new InboundConfig { Id = Guid.NewGuid().ToString(), Name = "Default", Addresses = new[] { new InboundEndPoint { Address = "*", Port = 25 } } };
                File.WriteAllText(AppPaths.ReceiveConnectorsFile, JsonConvert.SerializeObject(new[] { config }, Formatting.Indented));
            }

            InboundConfig[] configs = JsonConvert.DeserializeObject<InboundConfig[]>(File.ReadAllText(AppPaths.ReceiveConnectorsFile));
            logger.LogInfo(string.Format("Loading {0} configuration ...", configs.Length));
            lock (_sync)
            {
                foreach (InboundConfig config in configs)
                {
                    InboundConnector connector = new InboundConnector(config);
                    _connectors[config.Id] = connector;
                    if (config.IsEnabled)
                    {
                        logger.LogInfo(string.Format("Starting {0} ...", config.Id));
                        connector.Start();
                    }
                }
            }
            logger.LogInfo("Inbound Controller is initialized.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex);
        }
    }

    public static InboundConnectorStatus[] GetAllConfig()
    {
        lock (_sync)
        {
            return _connectors.Values.Select(c => c.GetStatus()).ToArray();
        }
    }

    public static InboundConnectorStatus GetConfig(string id)
    {
        lock (_sync)
        {
            return Find(id).GetStatus();
        }
    }

    public static InboundConnectorStatus Start(string id)
    {
        lock (_sync)
        {
            InboundConnector connector = Find(id);
            connector.Start();
            Save();
            return connector.GetStatus();
        }
    }

    public static InboundConnectorStatus Stop(string id)
    {
        lock (_sync)
        {
            InboundConnector connector = Find(id);
            connector.Stop();
            Save();
            return connector.GetStatus();
        }
    }

    public static void Delete(string id)
    {
        lock (_sync)
        {
            InboundConnector connector;
            if (_connectors.TryGetValue(id, out connector))
            {
                connector.Stop();
                _connectors.Remove(id);
                Save();
            }
        }
    }

    public static InboundConnectorStatus UpdateConfig(InboundConfig config)
    {
        lock (_sync)
        {
            Find(config.Id).Stop();
            InboundConnector connector = new InboundConnector(config);
            _connectors[config.Id] = connector;
            if (config.IsEnabled)
            {
                connector.Start();
            }
            Save();
            return connector.GetStatus();
        }
    }

    public static InboundConnectorStatus CreateConfig(InboundConfig config)
    {
        lock (_sync)
        {
            if (string.IsNullOrEmpty(config.Id))
            {
                config.Id = Guid.NewGuid().ToString();
            }
            if (_connectors.ContainsKey(config.Id))
            {
                throw new Exception(string.Format("Receive Connector Id {0} has been existed!", config.Id));
            }
            InboundConnector connector = new InboundConnector(config);
            _connectors.Add(config.Id, connector);
            if (config.IsEnabled)
            {
                connector.Start();
            }
            Save();
            return connector.GetStatus();
        }
    }

    public static InStatistic GetStatistic(string id)
    {
        lock (_sync)
        {
            return Find(id).Statistic;
        }
    }

    public static CoConnection[] GetConnections(string id)
    {
        lock (_sync)
        {
            return Find(id).Gate.GetConnections();
        }
    }

    public static void ResetStatistic(string id)
    {
        lock (_sync)
        {
            Find(id).Statistic.Reset();
        }
    }

    public static void KillAllByIp(string id, string ip)
    {
        lock (_sync)
        {
            Find(id).AbortSessionsByIp(new[] { ip });
        }
    }

    public static void KillAllConnection(string id)
    {
        lock (_sync)
        {
            Find(id).AbortAllSessions();
        }
    }

    public static RateCounter[] GetMessageRates(string id)
    {
        lock (_sync)
        {
            return Find(id).Gate.GetMessageRates();
        }
    }

    public static RateCounter[] GetUserRates(string id)
    {
        lock (_sync)
        {
            return Find(id).Gate.GetUserRates();
        }
    }

    public static string[] GetDialogs(string id)
    {
        lock (_sync)
        {
            return Find(id).GetDialogs();
        }
    }

    private static InboundConnector Find(string id)
    {
        InboundConnector connector;
        if (!_connectors.TryGetValue(id, out connector))
        {
            throw new Exception(string.Format("Receive Connector Id {0} not found!", id));
        }
        return connector;
    }

    private static void Save()
    {
        InboundConfig[] configs = _connectors.Values.Select(c => c.Config).ToArray();
        File.WriteAllText(AppPaths.ReceiveConnectorsFile, JsonConvert.SerializeObject(configs, Formatting.Indented));
    }
}
