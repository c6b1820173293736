/*
 * Static host for the server process. It holds process-wide settings (test mode, host name, log
 * settings) and derives a host name from the machine name. It also drives startup in three steps
 * that Program calls in order on one thread. LogServerStart opens a logging session for that
 * thread. InitializeServices creates the working folders and starts each service in a fixed
 * sequence. RunServer starts the management pipe listener and the journal queue load, then polls
 * forever for reports to print.
 */
using DravaZo.Log;
using System;
using System.IO;
using System.Text;
using System.Threading;

internal class ServerHost
{
    public static bool IsTestMode
    {
        get
        {
            return isTest;
        }
        set
        {
            isTest = value;
        }
    }

    public static string HostName
    {
        get
        {
            return hostName;
        }
        set
        {
            hostName = value;
        }
    }

    public static string Version
    {
        get
        {
            return thisAssemblyVersion;
        }
    }
    public static string ProductName
    {
        get
        {
            return thisAssemblyProductName;
        }
    }

    public static LogConfig LogSettings
    {
        get
        {
            return logSetting;
        }
        set
        {
            logSetting = value;
        }
    }

    /// <summary>
    /// Keeps ASCII letters, digits, '.' and '-', and replaces every other character with its hex
    /// code. Codes up to 255 take two hex digits and larger ones take four. For example, "my
    /// host_1" becomes "my20host5f1". Case folding is applied afterwards to the whole result, hex
    /// digits included.
    /// </summary>
    public static string EncodeHostLabel(string text, bool lowerCase)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '.' || c == '-' || (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
            {
                sb.Append(c);
            }
            else
            {
                // Convert.ToByte is reached only for codes up to 255, so it cannot overflow here.
                sb.Append(c <= 255 ? Convert.ToByte(c).ToString("x2") : ((int)c).ToString("x4"));
            }
        }

        if (!lowerCase)
        {
            return sb.ToString().ToUpper();
        }

        return sb.ToString().ToLower();
    }

    public static void LogServerStart()
    {
        // The session is opened at FullDebug level and explicitly enabled before the first message
        // is logged.
        SmtpSessionLogger logger = ThreadLogManager.StartSession(ThreadLogManager.DefaultSessionName, LogLevel.FullDebug);
        logger.enabled = true;
        logger.LogInfo("Start server process ...");
    }

    #region private helpers
    /// <summary>
    /// Derives the host name. The machine name is cut to 64 characters before encoding, so the
    /// encoded result can be longer, since each replaced character grows to 2–4. Leading and
    /// trailing dots and hyphens are trimmed. An empty result becomes "localhost", and a name
    /// without a dot gets ".local" appended, for example "WS01" becomes "ws01.local".
    /// </summary>
    private static string getHostName()
    {
        string name = Environment.MachineName;

        if (!string.IsNullOrEmpty(name) && name.Length > 64)
        {
            name = name.Substring(0, 64);
        }

        name = EncodeHostLabel(name, true).Trim(".- \t".ToCharArray());

        if (string.IsNullOrEmpty(name))
        {
            name = "localhost";
        }

        if (name.IndexOf('.') == -1)
        {
            name += ".local";
        }

        return name;
    }

    /// <summary>
    /// Each folder is created only if it is missing, and creation is logged.
    /// Directory.CreateDirectory also creates any missing parent directories.
    /// </summary>
    private static void createFolders()
    {
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;

        if (!Directory.Exists(AppPaths.ConfigFolder)) // run in main directory
        {
            logger.LogInfo("Config folder doesn't exist, create it ...");
            Directory.CreateDirectory(AppPaths.ConfigFolder);
        }

        if (!Directory.Exists(AppPaths.LogFolder))
        {
            logger.LogInfo("Log folder doesn't exist, create it ...");
            Directory.CreateDirectory(AppPaths.LogFolder);
        }

        if (!Directory.Exists(AppPaths.QueueFolder))
        {
            logger.LogInfo("Queue folder doesn't exist, create it ...");
            Directory.CreateDirectory(AppPaths.QueueFolder);
        }

        if (!Directory.Exists(AppPaths.PickupFolder))
        {
            logger.LogInfo("Default pickup folder doesn't exist, create it ...");
            Directory.CreateDirectory(AppPaths.PickupFolder);
        }

        if (!Directory.Exists(AppPaths.DropFolder))
        {
            logger.LogInfo("Default drop folder doesn't exist, create it ...");
            Directory.CreateDirectory(AppPaths.DropFolder);
        }

        if (!Directory.Exists(AppPaths.BadFolder))
        {
            logger.LogInfo("Default bad folder doesn't exist, create it ...");
            Directory.CreateDirectory(AppPaths.BadFolder);
        }
    }
    #endregion

    /// <summary>
    /// Services start strictly in this sequence. The DKIM configuration provider is initialized
    /// before the DKIM dispatcher starts, because DkimDispatcher.Submit consults it for every item.
    /// The inbound controller is started last.
    /// </summary>
    public static void InitializeServices()
    {
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;

        logger.LogInfo("* Initialize config and log folder");
        createFolders();

        logger.LogInfo("* Initialize user database");
        UserProvider.TryInitialize();

        logger.LogInfo("* Initialize accepted domains");
        AcceptedDomainProvider.Initialize();

        logger.LogInfo("* Initialize dkim provider");
        DkimConfigProvider.Initialize();
        JournalService.InitializeProviders();

        logger.LogInfo("* Start dkim and inbound queue");
        DkimDispatcher.StartWorker();

        RoutingRuleStore.Start();
        logger.LogInfo("* Starting categorizer");
        OutboundRouter.Start();

        logger.LogInfo("* Starting local delivery conntroller");
        DropFolderService.Start();

        logger.LogInfo("* Starting Non-delivery processor");
        DeliveryScheduler.Start();

        logger.LogInfo("* Starting outbound conntroller");
        OutboundConnectorManager.InitializeConnectors();

        logger.LogInfo("* Starting pickup conntroller");
        PickupController.Start();

        logger.LogInfo("* Starting inbound conntroller");
        InboundController.Start();
    }

    public static void RunServer()
    {
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
        logger.LogInfo("Server process started successfully!");

        // management pipe server started
        PipeServerHost commander = new PipeServerHost();
        commander.Start();
        logger.LogInfo("Server commander listener started successfully!");

        // prepare to process

        logger.LogInfo("Start to check uncompleted items ...");
        JournalService.StartQueueLoad();

        // Detaches the logging session from this thread once startup is done; the logger is not
        // used again below.
        ThreadLogManager.RemoveThreadSession();

        // running

        while (true)
        {
            if (CommandOutbox.TryTakeReport())
            {
                Console.Write(CommandOutbox.GetReport());
            }

            if (TrafficStatistics.TryTakeReport())
            {
                Console.Write(TrafficStatistics.GetReport());
            }

            Thread.Sleep(100);
        }
    }

    private static bool isTest = false;
    /// <summary>
    /// Static field initializers run in textual order when ServerHost is first used, so the host
    /// name is computed once at that point.
    /// </summary>
    private static string hostName = getHostName();

    private static readonly string thisAssemblyVersion = typeof(ServerHost).Assembly.GetName().Version.ToString();
    private static readonly string thisAssemblyProductName = "Relay SMTP Server";
    private static LogConfig logSetting = new LogConfig();
}
