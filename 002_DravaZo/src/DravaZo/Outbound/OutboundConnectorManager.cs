/*
 * Keeps one process-wide registry of outbound connectors, keyed by connector Id regardless of
 * letter case, and exposes static operations that load, start, change, stop and query them.
 * Startup reads the send-connector JSON file, or writes a default one if it is absent. It then
 * builds and starts a connector for each valid config and hands the registered configs to
 * OutboundRouter. Add, update, remove, start and stop each pause the router, apply the change
 * under the shared lock, reconfigure the router from a fresh snapshot, and resume it. Most changes
 * are also written back to the file. Mail submission, status, statistics and rate queries take the
 * same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DravaZo.Outbound;
using System.IO;
using Newtonsoft.Json;

using DravaZo.Statistic;
using DravaZo.Throttling;

using System.Net.Sockets;
using DravaZo.Mime;

internal class OutboundConnectorManager
{

    //FIELDS
    private Dictionary<string, OutboundConnector> m_dictOutboundControllers = new Dictionary<string, OutboundConnector>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards creation of the singleton and every dictionary access made by the static methods that
    /// take it. The Internal methods take no lock themselves, so they are meant to run while it is
    /// held.
    /// </summary>
    private static readonly object c_syncRoot = new object();
    private static OutboundConnectorManager m_instance = null;

    private static OutboundConnectorManager Instance
    {
        get
        {
            // Checked once without the lock and again inside it, so two threads arriving together
            // create only one instance.
            if (m_instance == null)
            {
                lock (c_syncRoot)
                {
                    if (m_instance == null)
                    {
                        m_instance = new OutboundConnectorManager();
                    }
                }
            }
            return m_instance;
        }
    }


    // PUBLIC STATIC METHODS
    public static void InitializeConnectors()
    {
        var logger = ThreadLogManager.CurrentSession;
        // Any failure while loading or configuring the router is logged and swallowed, so startup
        // carries on with whatever connectors were registered before the exception.
        try
        {
            OutboundConfig[] configs = Instance.LoadAndStart();
            logger.LogInfo("Loading address space ...");
            // The router receives only the configs that ended up registered. Entries skipped for a
            // duplicate Id or for failed validation get no address space.
            OutboundRouter.Configure(configs);
            logger.LogInfo("Outbound Controller is initialized.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex);
        }
    }
    public static void ShutdownConnectors()
    {
        lock (c_syncRoot)
        {
            Instance.StopAll();
        }
    }
    public static bool TrySubmitMail(string strOutboundGuid, MailItem mailItem)
    {

        // Lookup and enqueue happen under one lock, so a concurrent update or removal cannot
        // replace the connector between the two steps. An unknown Id gives false rather than an
        // exception, leaving the mail with the caller.
        lock (c_syncRoot)
        {
            return Instance.TrySubmitMailInternal(strOutboundGuid, mailItem);
        }

    }
    private bool TrySubmitMailInternal(string strOutboundGuid, MailItem mailItem)
    {

        if (m_dictOutboundControllers.ContainsKey(strOutboundGuid))
        {

            m_dictOutboundControllers[strOutboundGuid].EnqueueDelivery(mailItem);

            return true;

        }
        else
        {

            return false;

        }

     
    }

    // PRIVATE METHODS


    private OutboundConfig[] LoadAndStart()
    {

        // Registers each config from the file whose Id is not yet present, then starts every
        // registered connector and returns their configs. When two entries share an Id, the first
        // one wins and the second is skipped without a message. A config that fails validation, or
        // whose connector constructor throws, is logged and left out without stopping the others.
        var logger = ThreadLogManager.CurrentSession;

        OutboundConfig[] configsToLoad = LoadOutboundConfigsFromFile();

        logger.LogInfo(string.Format("Loading {0} configuration ...", configsToLoad.Length));

        for (int i = 0; i < configsToLoad.Length; i++)
        {

            OutboundConfig config = configsToLoad[i];

            if (!m_dictOutboundControllers.ContainsKey(config.Id))
            {
                logger.LogInfo(string.Format("Loading {0}  ...", config.Id));
                logger.LogDebug(JsonConvert.SerializeObject(config, Formatting.Indented));

                try
                {
                    ValidateConfiguration(config);

                    OutboundConnector controller = new OutboundConnector(config);

                    this.m_dictOutboundControllers[config.Id] = controller;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex);
                }
            }


        }


        // Starting happens only after every config has been tried, so a start never runs before
        // the remaining connectors are constructed.
        foreach (OutboundConnector controller in m_dictOutboundControllers.Values)
        {

            logger.LogInfo(string.Format("Starting {0}  ...", controller.Config.Id));
            controller.Start();

        }


        return GetAllConfigInternal();
    }
    private void StopAll()
    {
        foreach (OutboundConnector controller in m_dictOutboundControllers.Values)
        {

            controller.Stop();

        }

    }
    private void SaveConfigToFile()
    {

        // Rebuilds the whole file from the registered connectors' current configs. FileMode.Create
        // truncates existing content, so entries that are not registered, such as those skipped at
        // load, vanish from the file on the next save.
        List<OutboundConfig> listConfigToSerialize = new List<OutboundConfig>();

        foreach (OutboundConnector controller in this.m_dictOutboundControllers.Values)
        {

            listConfigToSerialize.Add(controller.Config);

        }

        // A write failure is printed to the console and rethrown. The calling add, update, remove,
        // pause or resume then fails after its in-memory change has already been made.
        try
        {

            using (FileStream stream = new FileStream(AppPaths.SendConnectorsFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                string strSerialized = JsonConvert.SerializeObject(listConfigToSerialize.ToArray(), Formatting.Indented);
                byte[] bufferSerialized = Encoding.UTF8.GetBytes(strSerialized);
                stream.Write(bufferSerialized, 0, bufferSerialized.Length);
                stream.Close();
            }



        }
        catch (Exception ex) { Console.WriteLine(ex.Message); throw; }


    }
    private void CreateDefaultFileConfig()
    {

        // Produces a file holding a single connector named Default, with a fresh GUID Id and the
        // address space "*", so a first start has one connector to load.
        OutboundConfig connector = new OutboundConfig();
        connector.Id = Guid.NewGuid().ToString();
        connector.Name = "Default";
        connector.AddressSpace = new string[] { "*" };



        OutboundConfig[] connectors = { connector };
        using (FileStream stream = new FileStream(AppPaths.SendConnectorsFile, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            string strSerialized = JsonConvert.SerializeObject(connectors, Formatting.Indented);
            byte[] bufferSerialized = Encoding.UTF8.GetBytes(strSerialized);
            stream.Write(bufferSerialized, 0, bufferSerialized.Length);
            stream.Close();
        }
    }
    private OutboundConfig[] LoadOutboundConfigsFromFile()
    {

        var logger = ThreadLogManager.CurrentSession;
        try
        {

            // A missing folder and a missing file are created before reading. Any exception here,
            // including malformed JSON, is logged and turns into an empty array, so startup
            // proceeds with no connectors.
            logger.LogInfo(string.Format("Checking outbound configuration folder: {0}", AppPaths.OutboundConfigFolder));
            if (!Directory.Exists(AppPaths.OutboundConfigFolder))
            {
                logger.LogInfo("Folder doesn't exist, create it ...");
                Directory.CreateDirectory(AppPaths.OutboundConfigFolder);
            }

            logger.LogInfo(string.Format("Checking outbound configuration file: {0}", AppPaths.SendConnectorsFile));
            if (!File.Exists(AppPaths.SendConnectorsFile))
            {
                logger.LogInfo("File doesn't exist, create a default Send Connector ...");
                CreateDefaultFileConfig();
            }

            logger.LogInfo("Read configuration from file ...");
            using (StreamReader sr = File.OpenText(AppPaths.SendConnectorsFile))
            {
                
                OutboundConfig[] configs = JsonConvert.DeserializeObject<OutboundConfig[]>(sr.ReadToEnd());
                sr.Close();

                return configs;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex);

            return new OutboundConfig[0];
        }
    }
    public static OutboundConnectorStatus[] GetAllConnectorStatuses()
    {
        lock (c_syncRoot)
        {
            return Instance.GetAllInternal();
        }
    }
    public static OutboundConnectorStatus GetConnectorStatus(string strConnectorId)
    {
        lock (c_syncRoot)
        {
            return Instance.GetInternal(strConnectorId);
        }
    }

    private void ValidateConfiguration(OutboundConfig config)
    {

        // Only these two checks are made. A null config throws ArgumentNullException; a null or
        // empty AddressSpace throws a plain Exception. Other fields are accepted as given.
        if (config == null)
            throw new ArgumentNullException("config");

        if (config.AddressSpace == null || config.AddressSpace.Length == 0)
            throw new Exception("No address space specified!");

    }


    // AFTER INTERNAL CHANGES REFRESH THE ROUTING CONFIGURATION
    public static OutboundConnectorStatus AddConnector(OutboundConfig config)
    {
        // Resume is in the finally block, so the router resumes even when adding throws, for
        // example on a duplicate Id or failed validation. The configs are snapshotted inside the
        // lock, and Configure runs from that snapshot after the lock is released.
        OutboundRouter.Pause();

        try
        {

            OutboundConfig[] info;
            OutboundConnectorStatus status;

            lock (c_syncRoot)
            {
                status = Instance.AddInternal(config);

                info = Instance.GetAllConfigInternal();
            }

            OutboundRouter.Configure(info);

            return status;


        }
        finally
        {

            OutboundRouter.Resume();

        }

    }
    public static OutboundConnectorStatus UpdateConnector(OutboundConfig config)
    {

        // Follows the same sequence as AddConnector. If the update throws, Configure is skipped
        // and the router resumes without being reconfigured.
        OutboundRouter.Pause();
        OutboundConfig[] info = null;

        OutboundConnectorStatus status = null;

        try
        {

            lock (c_syncRoot)
            {
                status = Instance.UpdateInternal(config);
                info = Instance.GetAllConfigInternal();
            }

            OutboundRouter.Configure(info);

            return status;
        }
        finally
        {
            OutboundRouter.Resume();

        }


    }
    public static void RemoveConnector(string strConnectorId)
    {

        OutboundRouter.Pause();


        try
        {

            OutboundConfig[] info;


            lock (c_syncRoot)
            {
                // Removing an unknown Id changes nothing, but the router is still reconfigured
                // from the current connectors.
                Instance.RemoveInternal(strConnectorId);
                info = Instance.GetAllConfigInternal();
            }

            OutboundRouter.Configure(info);


        }
        finally
        {

            OutboundRouter.Resume();

        }

    }
    public static OutboundConnectorStatus StartConnector(string strConnectorId)
    {

        OutboundRouter.Pause();


        try
        {
            OutboundConfig[] info;

            OutboundConnectorStatus status;

            lock (c_syncRoot)
            {
                // An unknown Id returns null instead of throwing. The router is reconfigured from
                // every registered config, stopped connectors included, since GetAllConfigInternal
                // ignores running state.
                status = Instance.StartInternal(strConnectorId);
                info = Instance.GetAllConfigInternal();
            }

            OutboundRouter.Configure(info);

            return status;

        }
        finally
        {

            OutboundRouter.Resume();

        }

    }
    public static OutboundConnectorStatus StopConnector(string strConnectorId)
    {

        OutboundRouter.Pause();


        try
        {

            OutboundConfig[] info;

            OutboundConnectorStatus status;

            lock (c_syncRoot)
            {
                // As with StartConnector, an unknown Id yields null, and stopped connectors keep
                // their configs in the router.
                status = Instance.StopInternal(strConnectorId);
                info = Instance.GetAllConfigInternal();
            }

            OutboundRouter.Configure(info);

            return status;


        }
        finally
        {

            OutboundRouter.Resume();

        }

    }

    // AUXILIARY
    public static string[] GetConversation(string strSendConnectorId)
    {
        lock (c_syncRoot)
        {
            // Throws through GetOutboundController when the Id is unknown.
            return Instance.GetOutboundController(strSendConnectorId).GetConversation();
        }
            
    }

    

    private OutboundConfig[] GetAllConfigInternal()
    {

        // Collects the Config of every registered connector, running or not. Routing and the JSON
        // file are both built from this.
        List<OutboundConfig> configs = new List<OutboundConfig>();

        foreach (OutboundConnector controller in this.m_dictOutboundControllers.Values)
        {
            configs.Add(controller.Config);
        }

        return configs.ToArray();
    }
    private OutboundConnectorStatus[] GetAllInternal()
    {
       

        List<OutboundConnectorStatus> connectors = new List<OutboundConnectorStatus>();

        foreach (OutboundConnector controller in this.m_dictOutboundControllers.Values)
        {
            connectors.Add(controller.GetStatus());
        }

        return connectors.ToArray();
    }
    private OutboundConnectorStatus GetInternal(string strConnectorId)
    {

        return GetOutboundController(strConnectorId).GetStatus();
    }

    // PRIVATE
    private OutboundConnector GetOutboundController(string strConnectorId)
    {

        // This throws for an unknown Id, unlike StartInternal and StopInternal, which return null.
        // Every caller of it therefore fails with an exception naming that Id.
        if (this.m_dictOutboundControllers.ContainsKey(strConnectorId))
        {
            return this.m_dictOutboundControllers[strConnectorId];
        }

        throw new Exception(string.Format("Send Connector Id {0} not found!", strConnectorId));

    }

    private OutboundConnectorStatus AddInternal(OutboundConfig config)
    {

        // A null or empty Id gets a new GUID, which is written into the caller's config object.
        // The connector is added and started before the file is saved, so if saving throws it
        // stays registered and running though the file lacks it.
        ValidateConfiguration(config);
        if (string.IsNullOrEmpty(config.Id))
            config.Id = Guid.NewGuid().ToString();

        string strConnectorId = config.Id;

        if (m_dictOutboundControllers.ContainsKey(strConnectorId))
        {
            throw new Exception(string.Format("Send Connector Id {0} has been existed!", strConnectorId));
        }
        else
        {

            OutboundConnector controller = new OutboundConnector(config);
            this.m_dictOutboundControllers.Add(strConnectorId, controller);

            controller.Start();

        }



        SaveConfigToFile();

        return GetOutboundController(strConnectorId).GetStatus();

    }
    private OutboundConnectorStatus UpdateInternal(OutboundConfig config)
    {

        ValidateConfiguration(config);

        string strConnectorId = config.Id;

        if (!m_dictOutboundControllers.ContainsKey(strConnectorId))
        {
            throw new Exception(string.Format("Send Connector Id {0} doesn't exist!", strConnectorId));
        }
        else
        {
            // The old connector is stopped and its queue drained, then replaced under the same Id
            // by a connector built from the new config. The new one is started whether the old one
            // was running or not.
            OutboundConnector concreteController = this.m_dictOutboundControllers[strConnectorId];
            
            concreteController.Stop();
            concreteController.DrainQueue();

            this.m_dictOutboundControllers.Remove(strConnectorId);

            
            OutboundConnector controller = new OutboundConnector(config);
            this.m_dictOutboundControllers.Add(strConnectorId, controller);

            controller.Start();

        }


        SaveConfigToFile();

        return GetOutboundController(strConnectorId).GetStatus();

    }
    private void RemoveInternal(string strConnectorId)
    {

        // The file is rewritten only when a connector was actually removed.
        if (m_dictOutboundControllers.ContainsKey(strConnectorId))
        {

            OutboundConnector concreteController = this.m_dictOutboundControllers[strConnectorId];
            concreteController.Stop();
            concreteController.DrainQueue();

            this.m_dictOutboundControllers.Remove(strConnectorId);

            SaveConfigToFile();

        }



    }

    private OutboundConnectorStatus StartInternal(string strConnectorId)
    {

        if (this.m_dictOutboundControllers.ContainsKey(strConnectorId))
        {
            OutboundConnector controller = this.m_dictOutboundControllers[strConnectorId];
            // Start is skipped for a connector that is already running, so a repeated call only
            // returns the status.
            if (!controller.IsRunning)
                controller.Start();

            return controller.GetStatus();

        }
        else
        {
            return null;
        }

    }
    private OutboundConnectorStatus StopInternal(string strConnectorId)
    {
        if (this.m_dictOutboundControllers.ContainsKey(strConnectorId))
        {

            OutboundConnector concreteController = this.m_dictOutboundControllers[strConnectorId];
            // Only a running connector is stopped and drained; a stopped one just reports its
            // status.
            if (concreteController.IsRunning)
            {
                concreteController.Stop();
                concreteController.DrainQueue();
            }
            return concreteController.GetStatus();
        }
        else
        {
            return null;
        }
    }

    public static OutboundConnectorStatus PauseConnector(string strConnectorId)
    {
        // Pausing and resuming leave the router alone, and they throw for an unknown Id, unlike
        // StartConnector and StopConnector. The file is rewritten after the change.
        lock (c_syncRoot)
        {
            return Instance.PauseInternal(strConnectorId);
        }
    }

    public static OutboundConnectorStatus ResumeConnector(string strConnectorId)
    {
        lock (c_syncRoot)
        {
            return Instance.ResumeInternal(strConnectorId);
        }
    }

    private OutboundConnectorStatus PauseInternal(string strConnectorId)
    {
        if (this.m_dictOutboundControllers.ContainsKey(strConnectorId))
        {

            OutboundConnector concreteController = this.m_dictOutboundControllers[strConnectorId];
            
            concreteController.Pause();

            SaveConfigToFile();
            
            return concreteController.GetStatus();
        }

        throw new Exception(string.Format("Send Connector Id {0} does not exist!", strConnectorId));
    }

    private OutboundConnectorStatus ResumeInternal(string strConnectorId)
    {
        if (this.m_dictOutboundControllers.ContainsKey(strConnectorId))
        {

            OutboundConnector concreteController = this.m_dictOutboundControllers[strConnectorId];

            concreteController.Resume();

            SaveConfigToFile();

            return concreteController.GetStatus();
        }

        throw new Exception(string.Format("Send Connector Id {0} does not exist!", strConnectorId));
    }

    // STATISTICS
    public static OutStatistic GetStatistics(string strConnectorId)
    {
        lock (c_syncRoot)
        {
            // The connector's Statistics object is returned once the lock is released, so the
            // caller reads it without holding the lock.
            return Instance.GetOutboundController(strConnectorId).Statistics;
        }
    }
    public static void ResetStatistics(string strConnectorId)
    {
        lock (c_syncRoot)
        {
            Instance.GetOutboundController(strConnectorId).Statistics.Reset();
        }
    }



    public static CoConnection[] GetServerConnections(string strConnetorId)
    {
        lock (c_syncRoot)
        {
            // All connection and rate queries go through the connector's RateLimiter and throw for
            // an unknown Id.
            return Instance.GetOutboundController(strConnetorId).RateLimiter.GetServerConnections();
        }

    }
    public static CoConnection[] GetDomainConnections(string strConnetorId)
    {
        lock (c_syncRoot)
        {
            return Instance.GetOutboundController(strConnetorId).RateLimiter.GetDomainConnections();
        }

    }
    public static RateCounter[] GetServerConnectionRates(string strConnetorId)
    {
        lock (c_syncRoot)
        {
            return Instance.GetOutboundController(strConnetorId).RateLimiter.GetServerConnectionRates();
        }
    }
    public static RateCounter[] GetDomainConnectionRates(string strConnetorId)
    {
        lock (c_syncRoot)
        {
            return Instance.GetOutboundController(strConnetorId).RateLimiter.GetDomainConnectionRates();
        }
    }
    public static RateCounter[] GetServerMessageRates(string strConnetorId)
    {

        lock (c_syncRoot)
        {
            return Instance.GetOutboundController(strConnetorId).RateLimiter.GetServerMessageRates();
        }
    }
    public static RateCounter[] GetDomainMessageRates(string strConnetorId)
    {
        lock (c_syncRoot)
        {
            return Instance.GetOutboundController(strConnetorId).RateLimiter.GetDomainMessageRates();
        }

    }

    // AUTOTEST
    public static void RunLoadTest()
    {
        // Takes no lock, and needs at least one registered connector, because it reads the config
        // of the first one.
        Instance.TestOutboundControllerInternal();
    }
    private void TestOutboundControllerInternal()
    {

        OutboundConfig config = this.m_dictOutboundControllers.Values.FirstOrDefault().Config;

        // Builds a separate throttle and queue from that config, so the test items go into these
        // objects rather than into the connector's own queue.
        OutboundThrottle throttle = new OutboundThrottle(config);

        OutboundQueue queue = new OutboundQueue(config, throttle);

        // This loop adds 1000 items, all for recipient0.example. The next loop adds one item each
        // for recipient0 to recipient999. That gives 1000 distinct recipient domains, with
        // recipient0 holding 1001 items.
        for (int i = 0; i < 1000; i++)
        {

            MailItem item = new MailItem();
            item.ReturnPath = new RoutingAddress("tester@test.example");
            item.Recipients.Add(new EnvelopeRecipient()
            {
                Address = new RoutingAddress(string.Format("user@recipient{0}.example", 0))
            });

            queue.Enqueue(item);



        }

        for (int i = 0; i < 1000; i++)
        {

            MailItem item = new MailItem();
            item.ReturnPath = new RoutingAddress("tester@test.example");
            item.Recipients.Add(new EnvelopeRecipient()
            {
                Address = new RoutingAddress(string.Format("user@recipient{0}.example", i))
            });

            queue.Enqueue(item);

        }

        // Dequeues until DequeueNext returns null, then prunes idle domains on the emptied queue.
        do
        {
        } while (queue.DequeueNext(false) != null);

        queue.PruneIdleDomains();
    }
}
