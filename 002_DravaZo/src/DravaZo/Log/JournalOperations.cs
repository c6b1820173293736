/*
 * Keeps a per-recipient journal of mail messages in a SQLite database file under the log folder,
 * with its settings read from and written to a JSON file in the same folder. Static entry points
 * take one shared lock and forward to a lazily created single instance, whose private methods
 * build parameterized commands on one open connection. Initialize must run first: it loads the
 * config, opens or creates the database and its table and indexes, and starts a thread that
 * deletes old rows about every two minutes. Rows are inserted either in bulk with a default status
 * or one per recipient once a delivery outcome is known, and are read back through a filter with
 * paging.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading;

using DravaZo.Extension;
using DravaZo.Log;
using DravaZo.Mime;

using Newtonsoft.Json;

/// <summary>
/// Holds the connection, config and expiration state for the journal; callers go through the static
/// methods, which act on Instance.
/// </summary>
internal class JournalStore
{
    #region --- Properties ---

    /// <summary>
    /// Starting at MinValue makes the elapsed time huge on the first loop pass, so the first
    /// cleanup runs as soon as the expiration thread starts.
    /// </summary>
    private DateTime __lastExpirationCheckTime = DateTime.MinValue;

    /// <summary>
    /// Defaults stay in effect until __LoadConfig replaces them, and they remain if no config file
    /// exists.
    /// </summary>
    private JournalConfig __config = new JournalConfig();

    private string __configFile = Path.Combine(AppPaths.LogFolder, "JournalConfig.json");

    /// <summary>
    /// __OpenDatabase creates this file if it is absent.
    /// </summary>
    private string __dbFile = Path.Combine(AppPaths.LogFolder, "Journal.v1.db");

    /// <summary>
    /// Built by __OpenDatabase from the database file path.
    /// </summary>
    private string __connectionString = "";

    /// <summary>
    /// Set by __CloseDatabase. It ends the expiration loop and makes __ClearExpired return without
    /// touching the database.
    /// </summary>
    private bool __isForceStopping = false;

    /// <summary>
    /// The one connection used by every query and insert. It is null before __OpenDatabase and
    /// after __CloseDatabase.
    /// </summary>
    private SQLiteConnection __dbConnection = null;

    /// <summary>
    /// Describes a table that __UpdateTable creates by name when it is missing.
    /// </summary>
    private struct TableDefinition
    {
        public string TableName;

        public string CreateQuerySql;

        public string DropSql;
    }

    #endregion

    #region --- Constructor ---

    public JournalStore()
    {
    }

    #endregion

    #region --- Public Methods ---

    /// <summary>
    /// Guards lazy creation of the instance and every static operation, and the expiration thread
    /// takes it too, so database work never overlaps.
    /// </summary>
    private static readonly object LockObject = new object();

    private static JournalStore __instance = null;

    /// <summary>
    /// Copied from the config in Initialize and in SetConfig.
    /// </summary>
    private static bool __useLocalTime = true;

    public static bool UseLocalTime
    {
        get { return __useLocalTime; }
        set { __useLocalTime = value; }
    }

    /// <summary>
    /// Double-checked creation: the outer null test skips the lock once the instance exists, and
    /// the inner test keeps two threads that both saw null from creating two instances.
    /// </summary>
    private static JournalStore Instance
    {
        get
        {
            if (__instance == null)
            {
                lock (LockObject)
                {
                    if (__instance == null)
                    {
                        __instance = new JournalStore();
                    }
                }
            }
            return __instance;
        }
    }

    /// <summary>
    /// Each stage catches and logs its own exception, so a bad config file does not stop the
    /// database from opening, and a failed open still lets the expiration thread start.
    /// </summary>
    public static void Initialize()
    {
        try
        {
            // Load configuration
            Instance.__LoadConfig();

            // Apply time setting
            UseLocalTime = Instance.__config.UseLocalTime;
        }
        catch (Exception e)
        {
            ThreadLogManager.CurrentSession.LogError(e);
        }

        // Open DB connection and initialize database for message journal
        try
        {
            Instance.__OpenDatabase();
        }
        catch (Exception e)
        {
            ThreadLogManager.CurrentSession.LogError(e);
        }

        // Launch expiration thread to periodly clean up the expired journal
        if (!Instance.__isExpirationThreadLaunched)
        {
            // A new Thread is a foreground thread by default, so this loop keeps running until
            // Shutdown sets the stop flag.
            var expirationThread = new Thread(Instance.__ExpirationThreadLoop);
            expirationThread.Start();
            // Set after starting, so a repeated Initialize call does not launch a second loop.
            Instance.__isExpirationThreadLaunched = true;
        }
    }

    /// <summary>
    /// Returns the config field as currently held, read under the lock.
    /// </summary>
    public static JournalConfig GetConfig()
    {
        lock (LockObject)
        {
            return Instance.__config;
        }
    }

    /// <summary>
    /// Replaces the config and writes it to disk before updating UseLocalTime; save errors are only
    /// printed, so the new config takes effect in memory even when the file write fails.
    /// </summary>
    public static void SetConfig(JournalConfig newConfig)
    {
        lock (LockObject)
        {
            // Set new config
            Instance.__config = newConfig;
            Instance.__SaveConfig();

            // Set new UseLocalTime
            UseLocalTime = Instance.__config.UseLocalTime;
        }
    }

    /// <summary>
    /// Stops the expiration loop and disposes the connection while holding the lock, so no other
    /// operation runs mid-close.
    /// </summary>
    public static void Shutdown()
    {
        lock (LockObject)
        {
            Instance.__CloseDatabase();
        }
    }

    /// <summary>
    /// Any error is printed and reported as a count of 0, whereas SearchEntries lets exceptions
    /// reach the caller.
    /// </summary>
    public static long CountEntries(JournalFilter filter)
    {
        lock (LockObject)
        {
            try
            {
                return Instance.__Count(filter);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 0;
            }
        }
    }

    public static JournalItem[] SearchEntries(JournalFilter filter)
    {
        lock (LockObject)
        {
            return Instance.__GetItems(filter);
        }
    }

    /// <summary>
    /// The two arrays are paired by index, so recipientItems needs at least as many entries as
    /// messageItems.
    /// </summary>
    public static void InsertMails(MailItem[] messageItems, EnvelopeRecipient[] recipientItems)
    {
        lock (LockObject)
        {
            Instance.__Add(messageItems, recipientItems);
        }
    }

    /// <summary>
    /// Returns 1 if a row was written for this recipient and 0 if its outcome is not journaled.
    /// </summary>
    public static int RecordRecipient(MailItem messageItem, EnvelopeRecipient recipientItem)
    {
        lock (LockObject)
        {
            return Instance.__RecordMessageStatus(messageItem, recipientItem);
        }
    }

    /// <summary>
    /// Returns how many of the recipients produced a row, all written in one transaction.
    /// </summary>
    public static int RecordRecipients(MailItem messageItem, EnvelopeRecipient[] recipientItems)
    {
        lock (LockObject)
        {
            return Instance.__RecordMessageStatuses(messageItem, recipientItems);
        }
    }

    #endregion

    #region --- Expiration ---

    /// <summary>
    /// Polls once a second. When 120 seconds have passed since the last check, it stamps the time
    /// before cleaning, so a slow or failing cleanup waits a full interval before the next try.
    /// Example: last check at 10:00:00, so at 10:01:59 it sleeps and at 10:02:00 it runs.
    /// </summary>
    private void __ExpirationThreadLoop()
    {
        while (!__isForceStopping)
        {
            if (DateTime.UtcNow.Subtract(__lastExpirationCheckTime).TotalSeconds < 120d)
            {
                Thread.Sleep(1000);
            }
            else
            {
                // Update last maintenance checking time
                __lastExpirationCheckTime = DateTime.UtcNow;

                lock (LockObject)
                {
                    try
                    {
                        __ClearExpired();
                    }
                    catch (Exception e)
                    {
                        ThreadLogManager.CurrentSession.LogError(e);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deletes every row whose UpdateTime is earlier than the configured number of hours before
    /// now.
    /// </summary>
    private void __ClearExpired()
    {
        if (__isForceStopping)
        {
            return;
        }

        // With ExpirationHours set to 72, the cutoff is three days before the current UTC time.
        DateTime expirationTime = DateTime.UtcNow.AddHours(-__config.ExpirationHours);
        using (SQLiteCommand deleteExpirationsCommand = new SQLiteCommand(@"DELETE FROM MessageJournal WHERE UpdateTime < @UpdateTime", __dbConnection))
        {
            deleteExpirationsCommand.CommandType = CommandType.Text;
            deleteExpirationsCommand.Parameters.Add(new SQLiteParameter("@UpdateTime", expirationTime));
            deleteExpirationsCommand.ExecuteNonQuery();
        }
    }

    #endregion

    #region --- Operation Implementations ---

    /// <summary>
    /// Builds the query from the filter's WHERE text, its ORDER BY text and a LIMIT of offset Start
    /// and size Count. For example, Start 40 and Count 20 gives LIMIT 40, 20, which returns rows 41
    /// to 60 in that order. The parameter values are bound afterwards by __AddFilterParameters.
    /// </summary>
    private JournalItem[] __GetItems(JournalFilter filter)
    {
        List<JournalItem> resultList = new List<JournalItem>();

        string tableName = "MessageJournal";

        // Open command and execute queue query
        using (SQLiteCommand itemsQueryCommand = new SQLiteCommand(string.Format(@"SELECT * FROM {0} {1} {2} LIMIT {3}, {4}", tableName, filter.ToFilter(), filter.OrderBy, filter.Start, filter.Count), __dbConnection))
        {
            itemsQueryCommand.CommandType = CommandType.Text;

            __AddFilterParameters(filter, itemsQueryCommand);

            // Build queue items
            using (SQLiteDataReader journalReader = itemsQueryCommand.ExecuteReader())
            {
                while (journalReader.Read())
                {
                    JournalItem item = new JournalItem();
                    item.Id = journalReader.GetLong("Id");
                    item.Updated = journalReader.GetDateTime("UpdateTime");
                    item.Message = __BuildMessage(journalReader);

                    // An empty Notify value is shown as a readable placeholder.
                    if (string.IsNullOrEmpty(item.Message.Notify))
                    {
                        item.Message.Notify = @"Not Specified";
                    }

                    item.Status = __BuildStatus(journalReader);

                    resultList.Add(item);
                }
            }
        }

        return resultList.ToArray();
    }

    private void __AddFilterParameters(JournalFilter filter, SQLiteCommand itemsQueryCommand)
    {
        if (!string.IsNullOrEmpty(filter.Sender))
        {
            string sender = filter.Sender;

            if (filter.Sender.IndexOf('@') == -1 && string.Compare(filter.Sender, "<>") != 0)
            {
                sender = string.Format("{0}%", filter.Sender);
            }

            itemsQueryCommand.Parameters.Add(new SQLiteParameter("@Sender", sender));
        }

        if (!string.IsNullOrEmpty(filter.Recipient))
        {
            string recipient = filter.Recipient;

            if (filter.Recipient.IndexOf('@') == -1 && string.Compare(filter.Recipient, "<>") != 0)
            {
                recipient = string.Format("{0}%", filter.Recipient);
            }

            itemsQueryCommand.Parameters.Add(new SQLiteParameter("@Recipient", recipient));
        }

        // The message id is bound exactly as given.
        if (!string.IsNullOrEmpty(filter.MessageId))
        {
            itemsQueryCommand.Parameters.Add(new SQLiteParameter("@MessageId", filter.MessageId));
        }
    }

    /// <summary>
    /// Uses the same filter clause and parameters as __GetItems but without paging, so it gives the
    /// total number of matching rows, or 0 if no row comes back.
    /// </summary>
    private long __Count(JournalFilter filter)
    {
        string tableName = "MessageJournal";
        using (SQLiteCommand countQueryCommand = new SQLiteCommand(string.Format(@"SELECT COUNT(*) FROM {0} {1}", tableName, filter.ToFilter()), __dbConnection))
        {
            countQueryCommand.CommandType = CommandType.Text;

            __AddFilterParameters(filter, countQueryCommand);

            using (SQLiteDataReader journalReader = countQueryCommand.ExecuteReader())
            {
                if (journalReader.Read())
                {
                    // System.Data.SQLite returns COUNT(*) as a 64-bit integer, so the unboxing
                    // cast to long matches.
                    return (long)journalReader[0];
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Reads columns by name, and those names must match the table created in __InitializeTables.
    /// </summary>
    private JournalMessage __BuildMessage(SQLiteDataReader reader)
    {
        JournalMessage message = new JournalMessage();

        message.MailId = reader.GetLong("MailId");
        message.RecipientId = reader.GetLong("RecipientId");
        message.Sender = reader.GetString("Sender");
        message.HeaderFrom = reader.GetString("HeaderFrom");
        message.Recipient = reader.GetString("Recipient");
        message.Notify = reader.GetString("Notify");
        message.MessageId = reader.GetString("MessageId");
        message.HeloDomain = reader.GetString("HeloDomain");
        message.SourceIP = reader.GetString("SourceIP");
        message.Authenticator = reader.GetString("Authenticator");
        message.Subject = reader.GetString("Subject");
        message.Header1 = reader.GetString("Header1");
        message.Header2 = reader.GetString("Header2");
        message.Header3 = reader.GetString("Header3");
        message.Size = reader.GetLong("Size");
        message.ReceivedTime = reader.GetDateTime("ReceivedTime");

        return message;
    }

    private JournalMessageStatus __BuildStatus(SQLiteDataReader reader)
    {
        JournalMessageStatus status = new JournalMessageStatus();

        // Status is stored as the integer value of MessageStatus, as written by __AddDefaultStatus
        // and __AddRecipientStatus.
        status.Status = (MessageStatus)reader.GetInt("Status");
        status.SendConnector = reader.GetString("SendConnector");
        status.RemoteServer = reader.GetString("RemoteServer");
        status.RemoteServerIP = reader.GetString("RemoteServerIP");
        status.ServerResponse = reader.GetString("ServerResponse");
        // Also reads the row's UpdateTime, the same column the expiration cleanup compares
        // against.
        status.DeliveryAttempts = reader.GetLong("DeliveryAttempts");
        status.UpdateTime = reader.GetDateTime("UpdateTime");

        return status;
    }

    /// <summary>
    /// Sets the stop flag first so the expiration loop exits and __ClearExpired skips its delete,
    /// then pauses briefly before disposing the connection and clearing the field.
    /// </summary>
    private void __CloseDatabase()
    {
        __isForceStopping = true;

        // Wait for all operations finish
        Thread.Sleep(100);

        if (__dbConnection != null)
        {
            __dbConnection.Dispose();
            __dbConnection = null;
        }
    }

    /// <summary>
    /// FileMode.Create truncates any existing file, so the JSON fully replaces the old settings.
    /// </summary>
    private void __SaveConfig()
    {
        try
        {
            // Create configuration file
            using (FileStream fileStream = new FileStream(__configFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Save configuration file
                string configContent = JsonConvert.SerializeObject(__config, Formatting.Indented);
                byte[] info = new UTF8Encoding(true).GetBytes(configContent);
                fileStream.Write(info, 0, info.Length);
                fileStream.Close();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }

    /// <summary>
    /// A missing file leaves the defaults in place. Read or parse errors propagate to Initialize,
    /// which logs them.
    /// </summary>
    private void __LoadConfig()
    {
        // If configuration file does not exist, do nothing
        if (!File.Exists(__configFile))
        {
            return;
        }

        // Read configuration
        using (StreamReader fStream = File.OpenText(__configFile))
        {
            __config = JsonConvert.DeserializeObject<JournalConfig>(fStream.ReadToEnd());
            fStream.Close();
        }

    }

    #endregion

    #region --- Private Methods ---

    /// <summary>
    /// Guards Initialize against starting a second expiration thread.
    /// </summary>
    private bool __isExpirationThreadLaunched = false;

    /// <summary>
    /// Creates an empty database file if none exists, opens the shared connection, then makes sure
    /// the table and indexes exist. Errors propagate to Initialize.
    /// </summary>
    private void __OpenDatabase()
    {
        var logger = ThreadLogManager.CurrentSession;
        logger.LogDebug(String.Format("Check queue db file: {0} ...", __dbFile));
        if (!File.Exists(__dbFile))
        {
            logger.LogDebug(@"Db message file doesn't exist, create queue db file");
            SQLiteConnection.CreateFile(__dbFile);
        }

        // Open connection and create tables
        logger.LogDebug("Open db connection ...");
        __connectionString = string.Format(@"Data Source={0}; Version=3;", __dbFile);
        __dbConnection = new SQLiteConnection(__connectionString);
        __dbConnection.Open();

        // Initialize
        logger.LogDebug("Initializing message tables ...");

        __InitializeTables();

        logger.LogDebug(@"DB message is initialized.");
    }

    /// <summary>
    /// Creates each listed table only when it is missing, so an existing table keeps its columns
    /// and rows. The indexes use IF NOT EXISTS, so running this on every start is harmless.
    /// </summary>
    private void __InitializeTables()
    {
        List<TableDefinition> versions = new List<TableDefinition>();

        string journalTableName = "MessageJournal";
        versions.Add(new TableDefinition() { TableName = journalTableName, CreateQuerySql = string.Format(@"CREATE TABLE {0} (Id INTEGER PRIMARY KEY, MailId INTEGER, RecipientId INTEGER, Sender TEXT, HeaderFrom TEXT, Recipient TEXT, Notify TEXT, MessageId TEXT, HeloDomain TEXT, SourceIP TEXT, Authenticator TEXT, Subject TEXT, Header1 TEXT, Header2 TEXT, Header3 TEXT, Size INTEGER, ReceivedTime TEXT, Status INTEGER, DeliveryAttempts INTEGER, SendConnector TEXT, RemoteServer TEXT, RemoteServerIP TEXT, ServerResponse TEXT, UpdateTime TEXT)", journalTableName), DropSql = string.Format(@"DROP TABLE {0}", journalTableName) });

        for (int index = 0; index < versions.Count; ++index)
        {
            __UpdateTable(versions[index]);
        }

        // Create Index if necessary
        string[] indexCreateSqls = new string[] {
            "CREATE INDEX IF NOT EXISTS idx_recipient_id ON MessageJournal(RecipientId);",
            "CREATE INDEX IF NOT EXISTS idx_status_update_time ON MessageJournal(Status, UpdateTime);"
        };
        foreach (string sql in indexCreateSqls)
        {
            using (SQLiteCommand indexCommand = new SQLiteCommand(sql, __dbConnection))
            {
                indexCommand.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Looks the name up in sqlite_master; any returned row means the table exists.
    /// </summary>
    private bool __IsTableExisting(string tableName)
    {
        string sql = @"SELECT name FROM sqlite_master WHERE type = 'table' AND name = @TableName;";
        bool bResult = false;
        using (SQLiteCommand tableCheckCommand = new SQLiteCommand(sql, __dbConnection))
        {
            tableCheckCommand.Parameters.Add(new SQLiteParameter("@TableName", tableName));
            using (SQLiteDataReader tableCheckReader = tableCheckCommand.ExecuteReader())
            {
                if (tableCheckReader.Read())
                {
                    bResult = true;
                }
            }
        }
        return bResult;
    }

    /// <summary>
    /// Does nothing when the table already exists.
    /// </summary>
    private void __UpdateTable(TableDefinition version)
    {
        if (!__IsTableExisting(version.TableName))
        {
            using (SQLiteCommand command = new SQLiteCommand(version.CreateQuerySql, __dbConnection))
            {
                command.ExecuteNonQuery();
            }
            return;
        }
    }

    /// <summary>
    /// Binds the message and recipient columns shared by both insert paths. The Sender column takes
    /// the return path, and HeaderFrom falls back to "&lt;&gt;" when the message sender is empty.
    /// </summary>
    private void __AddMessage(MailItem messageItem, EnvelopeRecipient recipientItem, SQLiteCommand journalAddCommand)
    {
        journalAddCommand.Parameters.Add(new SQLiteParameter("@MailId", messageItem.MailId));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@RecipientId", recipientItem.RecipientId));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Sender", messageItem.ReturnPath.ToString()));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@HeaderFrom", messageItem.Sender != RoutingAddress.Empty ? messageItem.Sender.ToString() : "<>"));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Recipient", recipientItem.Address.ToString()));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Notify", DsnTypeConverter.ToString(recipientItem.RequestedDsn)));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@MessageId", messageItem.MessageId));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@HeloDomain", messageItem.OriginatingDomain));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@SourceIP", messageItem.OriginatingEndpoint.Address.ToString()));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Authenticator", messageItem.Authenticator));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Subject", messageItem.Subject));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Header1", messageItem.Header1));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Header2", messageItem.Header2));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Header3", messageItem.Header3));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Size", messageItem.Size));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@ReceivedTime", messageItem.ReceivedTime));
    }

    /// <summary>
    /// Binds status columns from a freshly constructed JournalMessageStatus, except SendConnector,
    /// which is fixed to "Undetermined" until a delivery outcome is recorded.
    /// </summary>
    private void __AddDefaultStatus(SQLiteCommand journalAddCommand)
    {
        JournalMessageStatus defaultStatus = new JournalMessageStatus();
        journalAddCommand.Parameters.Add(new SQLiteParameter("@Status", (int)defaultStatus.Status));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@SendConnector", @"Undetermined"));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@RemoteServer", defaultStatus.RemoteServer));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@RemoteServerIP", defaultStatus.RemoteServerIP));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@ServerResponse", defaultStatus.ServerResponse));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@DeliveryAttempts", defaultStatus.DeliveryAttempts));
    }

    /// <summary>
    /// Inserts one row per message and recipient pair in a single transaction, so if any insert
    /// throws, disposing the uncommitted transaction rolls back the whole batch. A NULL Id lets
    /// SQLite assign the row id, and datetime('now') stamps UpdateTime in UTC.
    /// </summary>
    private void __Add(MailItem[] messageItems, EnvelopeRecipient[] recipientItems)
    {
        string journalAddSql = @"INSERT INTO MessageJournal (Id, MailId, RecipientId, Sender, HeaderFrom, Recipient, Notify, MessageId, HeloDomain, SourceIP, Authenticator, Subject, Header1, Header2, Header3, Size, ReceivedTime, Status, DeliveryAttempts, SendConnector, RemoteServer, RemoteServerIP, ServerResponse, UpdateTime)VALUES(NULL, @MailId, @RecipientId, @Sender, @HeaderFrom, @Recipient, @Notify, @MessageId, @HeloDomain, @SourceIP, @Authenticator, @Subject, @Header1, @Header2, @Header3, @Size, @ReceivedTime, @Status, @DeliveryAttempts,@SendConnector, @RemoteServer, @RemoteServerIP, @ServerResponse, datetime('now'))";

        using (SQLiteTransaction tran = __dbConnection.BeginTransaction())
        {
            for (int index = 0; index < messageItems.Length; ++index)
            {
                // Cache mail item and recipient item
                MailItem messageItem = messageItems[index];
                EnvelopeRecipient recipientItem = recipientItems[index];

                // Open command
                using (SQLiteCommand journalAddCommand = new SQLiteCommand(journalAddSql, __dbConnection))
                {
                    journalAddCommand.CommandType = CommandType.Text;

                    __AddMessage(messageItem, recipientItem, journalAddCommand);
                    __AddDefaultStatus(journalAddCommand);

                    journalAddCommand.ExecuteNonQuery();
                }
            }

            tran.Commit();
        }
    }

    /// <summary>
    /// Binds the delivery details and maps the outcome: Dropped and Delivered keep their own
    /// status, while Expired, PermantFail and Aborted are all recorded as Failed.
    /// </summary>
    private void __AddRecipientStatus(EnvelopeRecipient recipientItem, SQLiteCommand journalAddCommand)
    {
        journalAddCommand.Parameters.Add(new SQLiteParameter("@SendConnector", recipientItem.SendConnector));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@RemoteServer", recipientItem.RemoteServer));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@RemoteServerIP", recipientItem.RemoteServerEndPoint != null ? recipientItem.RemoteServerEndPoint.ToString() : string.Empty));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@ServerResponse", recipientItem.ServerResponse));
        journalAddCommand.Parameters.Add(new SQLiteParameter("@DeliveryAttempts", recipientItem.DeliveryAttempts));

        switch (recipientItem.DeliveryStatus)
        {
            case RecipientDeliveryStatus.Dropped:
                journalAddCommand.Parameters.Add(new SQLiteParameter("@Status", (int)MessageStatus.Dropped));
                break;
            case RecipientDeliveryStatus.Delivered:
                journalAddCommand.Parameters.Add(new SQLiteParameter("@Status", (int)MessageStatus.Delivered));
                break;
            case RecipientDeliveryStatus.Expired:
            case RecipientDeliveryStatus.PermantFail:
            case RecipientDeliveryStatus.Aborted:
                journalAddCommand.Parameters.Add(new SQLiteParameter("@Status", (int)MessageStatus.Failed));
                break;
        }
    }

    /// <summary>
    /// Records each recipient inside one transaction and sums the 1s and 0s that
    /// __RecordMessageStatus returns.
    /// </summary>
    private int __RecordMessageStatuses(MailItem messageItem, EnvelopeRecipient[] recipientItems)
    {
        int recordedCount = 0;

        using (SQLiteTransaction tran = __dbConnection.BeginTransaction())
        {
            foreach (EnvelopeRecipient recipientItem in recipientItems)
            {
                recordedCount += __RecordMessageStatus(messageItem, recipientItem);
            }

            tran.Commit();
        }

        return recordedCount;
    }

    /// <summary>
    /// Writes a row only when the recipient's outcome matches an enabled journal setting. For
    /// example, a Dropped recipient with EnableMessageDroppedJournal off returns 0 and writes
    /// nothing.
    /// </summary>
    private int __RecordMessageStatus(MailItem messageItem, EnvelopeRecipient recipientItem)
    {
        switch (recipientItem.DeliveryStatus)
        {
            case RecipientDeliveryStatus.Delivered:
                if (__config.EnableMessageSentJournal)
                {
                    __Add(messageItem, recipientItem);
                    return 1;
                }
                break;
            case RecipientDeliveryStatus.Dropped:
                if (__config.EnableMessageDroppedJournal)
                {
                    __Add(messageItem, recipientItem);
                    return 1;
                }
                break;

            case RecipientDeliveryStatus.Expired:
            case RecipientDeliveryStatus.PermantFail:
            case RecipientDeliveryStatus.Aborted:
                if (__config.EnableMessageFailedJournal)
                {
                    __Add(messageItem, recipientItem);
                    return 1;
                }
                break;
        }

        return 0;
    }

    /// <summary>
    /// Single-row insert carrying the real delivery status. It uses the shared connection, so when
    /// called from __RecordMessageStatuses the insert is part of that transaction.
    /// </summary>
    private void __Add(MailItem messageItem, EnvelopeRecipient recipientItem)
    {
        string journalAddSql = @"INSERT INTO MessageJournal (Id, MailId, RecipientId, Sender, HeaderFrom, Recipient, Notify, MessageId, HeloDomain, SourceIP, Authenticator, Subject, Header1, Header2, Header3, Size, ReceivedTime, Status, DeliveryAttempts, SendConnector, RemoteServer, RemoteServerIP, ServerResponse, UpdateTime)VALUES(NULL, @MailId, @RecipientId, @Sender, @HeaderFrom, @Recipient, @Notify, @MessageId, @HeloDomain, @SourceIP, @Authenticator, @Subject, @Header1, @Header2, @Header3, @Size, @ReceivedTime, @Status, @DeliveryAttempts,@SendConnector, @RemoteServer, @RemoteServerIP, @ServerResponse, datetime('now'))";

        // Save journal row
        using (SQLiteCommand journalAddCommand = new SQLiteCommand(journalAddSql, __dbConnection))
        {
            journalAddCommand.CommandType = CommandType.Text;

            __AddMessage(messageItem, recipientItem, journalAddCommand);
            __AddRecipientStatus(recipientItem, journalAddCommand);

            journalAddCommand.ExecuteNonQuery();
        }
    }

    #endregion
}
