/*
 * Keeps the mail queue in a SQLite file: one MailItems row per queued message and one
 * MailRecipients row per envelope recipient, with the MailId column linking them. A single lazily
 * created instance holds the open connection. Every public static entry point except Initialize
 * and Shutdown takes _lockerObj before touching the connection or the two in-memory dictionaries.
 * Initialize must run first: it opens the connection, creates missing tables and records the
 * highest stored MailId, which bounds what LoadMailItems returns. The dictionaries, keyed by
 * MailId and RecipientId, are what FindMailItemById, AbortRecipients and DeleteRecipient look up;
 * they are filled by SaveMailItem and UpdateUndeliveredCount.
 */
using DravaZo.Extension;
using DravaZo.Mime;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;

internal class MailQueueDatabase
{
    /// <summary>
    /// Shared by the lazy creation in Instance and by every locked public method. Monitor locks are
    /// re-entrant, so reading Instance while already holding this lock does not deadlock.
    /// </summary>
    private static readonly object _lockerObj = new object();
    private static MailQueueDatabase _instance = null;
    /// <summary>
    /// Null until CheckConnection opens it and again after Shutdown; every query method uses it
    /// directly without a null check.
    /// </summary>
    private SQLiteConnection _connection;

    /// <summary>
    /// Highest MailId found at startup, or -1 when MailItems was empty. AUTOINCREMENT ids start at
    /// 1, so -1 makes QueryQueuedMessages match no rows.
    /// </summary>
    private long _lastMsgId = -1;
    private string _dbFile = Path.Combine(AppPaths.DbFolder, "InQueue.v1.db");
    private string _connectionString = "";

    /// <summary>
    /// Both caches are filled only from items and recipients passed to SaveMailItem or
    /// UpdateUndeliveredCount, never from rows read by the Load methods; the cached objects are the
    /// caller's own instances.
    /// </summary>
    private Dictionary<long, MailItem> _cachedMailDict = new Dictionary<long, MailItem>();
    private Dictionary<long, EnvelopeRecipient> _cachedRecipientDict = new Dictionary<long, EnvelopeRecipient>();

    /// <summary>
    /// Pairs a table name with its CREATE statement; EnsureDBCreated runs only CreateSql, through
    /// CreateTableIfMissing.
    /// </summary>
    private struct TableDefinition
    {
        public string TableName;
        public string CreateSql;
        public string DropSql;
    }

    private MailQueueDatabase() { }

    /// <summary>
    /// Double-checked creation: the first null test skips the lock once the instance exists, and
    /// the second test inside the lock stops two threads from both constructing it.
    /// </summary>
    private static MailQueueDatabase Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lockerObj)
                {
                    if (_instance == null)
                        _instance = new MailQueueDatabase();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Opens the database and then reads the last MailId, in that order, because LoadLastMailId
    /// needs the open connection and the MailItems table. Failures are logged, not rethrown, so
    /// callers continue with a null or unopened connection.
    /// </summary>
    public static void Initialize()
    {
        try
        {
            Instance.CheckConnection();
            Instance.LoadLastMailId();
        }
        catch (Exception exp)
        {
            ThreadLogManager.CurrentSession.LogError(exp);
        }
    }
    /// <summary>
    /// Disposes the connection and sets it to null; any later query call then runs against a null
    /// connection.
    /// </summary>
    public static void Shutdown()
    {
        Instance.DisposeInstance();
    }

    private void DisposeInstance()
    {
        if (_connection != null)
        {
            _connection.Dispose();
            _connection = null;
        }
    }

    /// <summary>
    /// Check db folder and db file
    /// </summary>
    private void CheckConnection()
    {
        // Creates the folder, then the file, then opens the connection, then creates the tables.
        // Each step needs the one before it: CreateFile needs the folder, and EnsureDBCreated
        // needs an open connection.
        SmtpSessionLogger log = ThreadLogManager.CurrentSession;

        log.LogInfo(string.Format("Check db folder: {0} ...", AppPaths.DbFolder));
        if (!Directory.Exists(AppPaths.DbFolder))
        {
            log.LogInfo("DB folder doesn't exist, create it ...");
            Directory.CreateDirectory(AppPaths.DbFolder);
        }

        log.LogInfo(string.Format("Check queue db file: {0} ...", _dbFile));
        if (!File.Exists(_dbFile))
        {
            log.LogInfo("Queue db file doesn't exist, create queue db file");
            SQLiteConnection.CreateFile(_dbFile);
        }

        log.LogInfo("Open db connection ...");
        // The connection string is built from the absolute path in _dbFile; Version=3 selects the
        // SQLite 3 file format.
        _connectionString = string.Format("Data Source={0}; Version=3;", _dbFile);
        _connection = new SQLiteConnection(_connectionString);
        _connection.Open();

        log.LogInfo("Initializing queue tables ...");
        EnsureDBCreated();

        log.LogInfo("Queue DB is initialized.");
    }

    /// <summary>
    /// Both tables live in one file. MailRecipients.MailId refers to MailItems.MailId, but the
    /// schema has no foreign key, so this class deletes recipient rows itself.
    /// </summary>
    private void EnsureDBCreated()
    {
        var tableDefList = new List<TableDefinition>();

        //mail item 表
        var tableName = "MailItems";
        tableDefList.Add(
            new TableDefinition()
            {
                TableName = tableName,
                CreateSql = string.Format(@"CREATE TABLE {0} (MailId INTEGER PRIMARY KEY AUTOINCREMENT, LocalId TEXT, OriginatingEndpoint TEXT, OriginatingDomain TEXT, Authenticator TEXT, LocalEndPoint TEXT, EnvelopeId TEXT, ReturnPath TEXT, Sender TEXT, DsnFormat INTEGER, Priority INTEGER, UndeliveredRecipients INTEGER, Size INTEGER, ReceivedTime TEXT, UpdateTime TEXT)", tableName),
                //SQLite不支持删除列操作
                DropSql = string.Format(@"DROP TABLE {0}", tableName)
            });

        tableName = "MailRecipients";
        tableDefList.Add(
           new TableDefinition()
           {
               TableName = tableName,
               CreateSql = string.Format(@"CREATE TABLE {0} (RecipientId INTEGER PRIMARY KEY AUTOINCREMENT, MailId INTEGER, Address TEXT, OriginalRecipient TEXT, RequestedDsn INTEGER, DeliveryStatus INTEGER, DeliveryAttempts INTEGER, LastAttemptTime TEXT, NextAttemptTime TEXT, RemoteServer TEXT, RemoteServerEndPoint TEXT, ServerResponse TEXT, ReceivedTime TEXT)", tableName),
               //SQLite不支持删除列操作
               DropSql = string.Format(@"DROP TABLE {0}", tableName)
           });

        // Tables are created in list order. A table that already exists is left as it is, even
        // when its columns differ from CreateSql.
        for (var index = 0; index < tableDefList.Count; index++)//初始化表结构状态
            CreateTableIfMissing(tableDefList[index]);
    }

    /// <summary>
    /// Looks the name up in sqlite_master through a bound parameter. Any returned row means the
    /// table exists.
    /// </summary>
    private bool IsTableExists(string tableName)
    {
        var sql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = @TableName;";
        var result = false;
        using (var cmd = new SQLiteCommand(sql, _connection))
        {
            cmd.Parameters.Add(new SQLiteParameter("@TableName", tableName));
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                    result = true;
                else
                    result = false;
            }
        }
        return result;
    }

    //1.初始化所有表，不存在则创建
    private void CreateTableIfMissing(TableDefinition tableDef)
    {
        // Returns early for an existing table, so repeated startups against the same file never
        // run CREATE TABLE twice.
        if (IsTableExists(tableDef.TableName))
            return;

        using (var cmd = new SQLiteCommand(tableDef.CreateSql, _connection))
            cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes only the largest MailId. With no rows, reader.Read() is false and _lastMsgId keeps its
    /// -1.
    /// </summary>
    private void LoadLastMailId()
    {
        using (var cmd = new SQLiteCommand("SELECT MailId FROM MailItems ORDER BY MailId DESC LIMIT 1", _connection))
        {
            cmd.CommandType = CommandType.Text;
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                    _lastMsgId = reader.GetLong("MailId");
            }
        }
    }

    /// <summary>
    /// Returns mail rows only. Recipients are attached separately through LoadMailRecipients, and
    /// nothing read here is put in the caches.
    /// </summary>
    public static MailItem[] LoadMailItems()
    {
        lock (_lockerObj)
        {
            return Instance.QueryQueuedMessages();
        }
    }

    private MailItem[] QueryQueuedMessages()
    {
        var mailList = new List<MailItem>();
        // Rows saved after startup get ids above _lastMsgId and are left out. For example, with a
        // stored maximum of 42, a message saved later as 43 is not returned until the next
        // Initialize.
        using (var cmd = new SQLiteCommand(string.Format("SELECT * FROM MailItems WHERE MailId <={0} order by MailId", _lastMsgId), _connection))
        {
            cmd.CommandType = CommandType.Text;
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    mailList.Add(QueryLoadMailItem(reader));
                }
            }
        }
        return mailList.ToArray();
    }

    /// <summary>
    /// Removes the message file named by GetLocalFilePath; any exception is swallowed, so a missing
    /// or locked file never undoes a database delete that is already committed.
    /// </summary>
    private void DeleteMailFile(MailItem item)
    {
        try
        {
            if (File.Exists(item.GetLocalFilePath()))
                File.Delete(item.GetLocalFilePath());
        }
        catch (System.Exception)
        {
        }
    }

    public static void DeleteMailItem(MailItem item)
    {
        lock (_lockerObj)
        {
            Instance.DeleteMessageDef(item);
        }
    }

    /// <summary>
    /// Deletes the recipient rows before the mail row, in one transaction, so no recipient is left
    /// pointing at a removed MailId. Both caches and the file are touched only after Commit
    /// succeeds.
    /// </summary>
    private void DeleteMessageDef(MailItem item)
    {
        //delete from db
        using (var trans = _connection.BeginTransaction())
        {
            using (var cmd = new SQLiteCommand(string.Format(@"DELETE FROM MailRecipients WHERE MailId={0}", item.MailId), _connection))
            {
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new SQLiteCommand(string.Format(@"DELETE FROM MailItems WHERE MailId={0}", item.MailId), _connection))
            {
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }
            trans.Commit();
        }

        // Drops the mail and each of its listed recipients from the caches; ids that were never
        // cached are ignored by Remove.
        _cachedMailDict.Remove(item.MailId);
        foreach (var recipient in item.Recipients)
            _cachedRecipientDict.Remove(recipient.RecipientId);
        DeleteMailFile(item);
    }

    /// <summary>
    /// Builds a recipient from one MailRecipients row. The stored times are converted with
    /// ToUniversalTime, and the RemoteServerEndPoint column is not read.
    /// </summary>
    private EnvelopeRecipient QueryLoadRecipientItem(SQLiteDataReader reader)
    {
        return new EnvelopeRecipient
        {
            RecipientId = reader.GetLong("RecipientId"),
            MailId = reader.GetLong("MailId"),
            Address = new RoutingAddress(reader.GetString("Address")),
            OriginalRecipient = reader.GetString("OriginalRecipient"),
            RequestedDsn = (DsnTypeRequested)reader.GetLong("RequestedDsn"),
            DeliveryStatus = (RecipientDeliveryStatus)reader.GetLong("DeliveryStatus"),
            DeliveryAttempts = reader.GetLong("DeliveryAttempts"),
            LastAttemptTime = reader.GetDateTime("LastAttemptTime").ToUniversalTime(),
            NextAttemptTime = reader.GetDateTime("NextAttemptTime").ToUniversalTime(),
            ReceivedTime = reader.GetDateTime("ReceivedTime").ToUniversalTime(),
            RemoteServer = reader.GetString("RemoteServer"),
            ServerResponse = reader.GetString("ServerResponse"),
        };
    }

    /// <summary>
    /// Recipients still in the Categorized state are skipped and their row is not updated.
    /// </summary>
    public static void UpdateRecipient(EnvelopeRecipient recipient)
    {
        lock (_lockerObj)
        {
            // The same Categorized rule applies in SaveRecipientsDef.
            if (recipient.DeliveryStatus != RecipientDeliveryStatus.Categorized)
                Instance.SaveRecipientDef(recipient);
        }
    }

    /// <summary>
    /// Takes the lock once for the whole array, and the save runs in a single transaction.
    /// </summary>
    public static void UpdateRecipients(EnvelopeRecipient[] recipients)
    {
        lock (_lockerObj)
        {
            Instance.SaveRecipientsDef(recipients);
        }
    }

    public static void AbortRecipients(long[] recipientIds)
    {
        lock (_lockerObj)
        {
            Instance.AbortRecipientsDef(recipientIds);
        }
    }

    /// <summary>
    /// Changes only cached recipient objects in memory and runs no SQL. Ids not found in
    /// _cachedRecipientDict are skipped. Each hit is marked Aborted with a 552 response, its
    /// attempt count goes up by one, and RequestedDsn is set to Never.
    /// </summary>
    private void AbortRecipientsDef(long[] recipientIds)
    {
        foreach (var recipientId in recipientIds)
        {
            if (_cachedRecipientDict.ContainsKey(recipientId))
            {
                var recipient = _cachedRecipientDict[recipientId];

                recipient.DeliveryStatus = RecipientDeliveryStatus.Aborted;
                recipient.RemoteServer = "localhost";
                recipient.ServerResponse = "552 5.5.2 message aborted by administrator.\r\n";
                recipient.DeliveryAttempts = recipient.DeliveryAttempts + 1;
                recipient.LastAttemptTime = DateTime.UtcNow;
                recipient.RequestedDsn = DsnTypeRequested.Never;
            }
        }
    }

    /// <summary>
    /// Scans first so that no transaction is opened when every recipient is still Categorized. For
    /// example, three Categorized recipients give needSave false and an immediate return.
    /// </summary>
    private void SaveRecipientsDef(EnvelopeRecipient[] recipients)
    {
        var needSave = false;
        foreach (var recipient in recipients)
        {
            if (recipient.DeliveryStatus != RecipientDeliveryStatus.Categorized)
            {
                needSave = true;
                break;
            }
        }

        if (!needSave)
            return;

        // Every non-Categorized recipient is written inside this transaction, so either all of the
        // updates commit or none do.
        using (var trans = _connection.BeginTransaction())
        {
            foreach (var recipient in recipients)
            {
                if (recipient.DeliveryStatus != RecipientDeliveryStatus.Categorized)
                    SaveRecipientDef(recipient);
            }
            trans.Commit();
        }
    }

    /// <summary>
    /// Updates only the delivery-progress columns, matched by RecipientId. Address,
    /// OriginalRecipient, RequestedDsn and ReceivedTime keep the values they were inserted with.
    /// </summary>
    private void SaveRecipientDef(EnvelopeRecipient recipient)
    {
        using (var cmd = new SQLiteCommand(@"UPDATE MailRecipients Set DeliveryStatus=@DeliveryStatus, DeliveryAttempts=@DeliveryAttempts, LastAttemptTime=@LastAttemptTime, NextAttemptTime=@NextAttemptTime, RemoteServer=@RemoteServer, ServerResponse=@ServerResponse WHERE RecipientId=@RecipientId", _connection))
        {
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add(new SQLiteParameter("@DeliveryStatus", recipient.DeliveryStatus));
            cmd.Parameters.Add(new SQLiteParameter("@DeliveryAttempts", recipient.DeliveryAttempts));
            cmd.Parameters.Add(new SQLiteParameter("@LastAttemptTime", recipient.LastAttemptTime));
            cmd.Parameters.Add(new SQLiteParameter("@NextAttemptTime", recipient.NextAttemptTime));
            cmd.Parameters.Add(new SQLiteParameter("@RemoteServer", recipient.RemoteServer));
            cmd.Parameters.Add(new SQLiteParameter("@ServerResponse", recipient.ServerResponse));
            cmd.Parameters.Add(new SQLiteParameter("@RecipientId", recipient.RecipientId));
            cmd.ExecuteNonQuery();
        }
    }

    public static int LoadMailRecipients(MailItem item)
    {
        lock (_lockerObj)
        {
            return Instance.LoadMailRecipientsDef(item);
        }
    }

    /// <summary>
    /// Appends to item.Recipients without clearing it first. The return value counts only the rows
    /// read in this call, so loading twice doubles the list while each call returns the same count.
    /// </summary>
    private int LoadMailRecipientsDef(MailItem item)
    {
        int count = 0;

        using (var cmd = new SQLiteCommand(string.Format("SELECT * FROM MailRecipients WHERE MailId={0}", item.MailId), _connection))
        {
            cmd.CommandType = CommandType.Text;
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    item.Recipients.Add(QueryLoadRecipientItem(reader));
                    count++;
                }
            }
        }
        return count;
    }

    private static IPEndPoint StringToIPEndPoint(string ipendPointStr)
    {
        if (string.IsNullOrEmpty(ipendPointStr))
            return new IPEndPoint(IPAddress.Any, 0);

        var index = ipendPointStr.LastIndexOf(':');
        if (index == -1)
            return new IPEndPoint(IPAddress.Any, 0);

        // Trim removes brackets only from the two ends, which strips the brackets that
        // IPEndPoint.ToString puts around IPv6 addresses.
        var ipstr = ipendPointStr.Substring(0, index).Trim("[]".ToArray());
        var portstr = ipendPointStr.Substring(index + 1);

        if (!IPAddress.TryParse(ipstr, out var ip) || !int.TryParse(portstr, out var port))
            return new IPEndPoint(IPAddress.Any, 0);

        return new IPEndPoint(ip, port);
    }

    /// <summary>
    /// Builds a MailItem from one MailItems row. The two endpoint columns go through
    /// StringToIPEndPoint; the UpdateTime column is not read, and Recipients comes back empty.
    /// </summary>
    private MailItem QueryLoadMailItem(SQLiteDataReader reader)
    {
        return new MailItem
        {
            MailId = reader.GetLong("MailId"),
            LocalId = reader.GetString("LocalId"),
            OriginatingEndpoint = StringToIPEndPoint(reader.GetString("OriginatingEndpoint")),
            OriginatingDomain = reader.GetString("OriginatingDomain"),
            Authenticator = reader.GetString("Authenticator"),
            LocalEndPoint = StringToIPEndPoint(reader.GetString("LocalEndPoint")),
            EnvelopeId = reader.GetString("EnvelopeId"),
            ReturnPath = new RoutingAddress(reader.GetString("ReturnPath")),
            Sender = new RoutingAddress(reader.GetString("Sender")),
            DsnFormat = (DsnFormatRequested)reader.GetLong("DsnFormat"),
            Priority = (DeliveryPriority)reader.GetLong("Priority"),
            UndeliveredRecipients = reader.GetLong("UndeliveredRecipients"),
            Size = reader.GetLong("Size"),
            ReceivedTime = reader.GetDateTime("ReceivedTime").ToUniversalTime(),
        };
    }

    /// <summary>
    /// Looks only in the cache and returns null for an id that was never cached or has been
    /// removed; the database is not queried.
    /// </summary>
    private MailItem QueryFindCachedMailById(long mailId)
    {
        if (_cachedMailDict.ContainsKey(mailId))
            return _cachedMailDict[mailId];

        return null;
    }

    /// <summary>
    /// Lowers the in-memory count first, then stores it. A count of 0 is left unchanged with no
    /// SQL. The return value is the count after the change: 2 gives 1, 1 gives 0, 0 stays 0.
    /// </summary>
    private long DecreaseMailItemUndeliverRecepients(MailItem item)
    {
        if (item.UndeliveredRecipients > 0)
        {
            item.UndeliveredRecipients = item.UndeliveredRecipients - 1;
            using (var cmd = new SQLiteCommand(@"UPDATE MailItems SET UndeliveredRecipients=@UndeliveredRecipients WHERE MailId=@MailId", _connection))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add(new SQLiteParameter("@UndeliveredRecipients", item.UndeliveredRecipients));
                cmd.Parameters.Add(new SQLiteParameter("@MailId", item.MailId));
                cmd.ExecuteNonQuery();
            }
        }
        return item.UndeliveredRecipients;
    }

    public static void UpdateUndeliveredCount(MailItem item)
    {
        lock (_lockerObj)
        {
            Instance.UpdateMailItemDef(item);
        }
    }

    /// <summary>
    /// The WHERE clause skips the write when the stored count already equals
    /// item.UndeliveredRecipients. The item and its recipients are then cached, and entries already
    /// present under the same id are not replaced.
    /// </summary>
    private void UpdateMailItemDef(MailItem item)
    {
        using (var cmd = new SQLiteCommand(string.Format(@"UPDATE MailItems SET UndeliveredRecipients={1} WHERE MailId={0} AND UndeliveredRecipients <> {1}", item.MailId, item.UndeliveredRecipients), _connection))
        {
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
        }

        if (!_cachedMailDict.ContainsKey(item.MailId))
            _cachedMailDict.Add(item.MailId, item);

        foreach (var recipient in item.Recipients)
        {
            if (!_cachedRecipientDict.ContainsKey(recipient.RecipientId))
                _cachedRecipientDict.Add(recipient.RecipientId, recipient);
        }
    }

    public static void DeleteRecipient(EnvelopeRecipient recipient)
    {
        lock (_lockerObj)
        {
            Instance.DeleteRecipientDef(recipient);
        }
    }

    public static void DeleteRecipients(EnvelopeRecipient[] recipients)
    {
        lock (_lockerObj)
        {
            Instance.DeleteRecipientsDef(recipients);
        }
    }

    /// <summary>
    /// Deletes each recipient row by id inside one transaction. Unlike DeleteRecipientDef, it
    /// leaves both caches, the UndeliveredRecipients count and the mail row as they are.
    /// </summary>
    private void DeleteRecipientsDef(EnvelopeRecipient[] recipients)
    {
        if (recipients == null || recipients.Length == 0)
            return;

        using (var trans = _connection.BeginTransaction())
        {
            foreach (var recipient in recipients)
            {
                using (var cmd = new SQLiteCommand(string.Format(@"DELETE FROM MailRecipients WHERE RecipientId={0}", recipient.RecipientId), _connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
            trans.Commit();
        }
    }

    /// <summary>
    /// Deletes one recipient and, through the cached mail item, lowers its undelivered count. When
    /// the count reaches 0, the mail row is deleted too and its file is removed after commit. For
    /// example, a count of 2 becomes 1 and stops there, while a count of 1 becomes 0 and the whole
    /// message goes.
    /// </summary>
    private void DeleteRecipientDef(EnvelopeRecipient recipient)
    {
        using (var trans = _connection.BeginTransaction())
        {
            //delete recipient record
            using (var cmd = new SQLiteCommand(string.Format(@"DELETE FROM MailRecipients WHERE RecipientId={0}", recipient.RecipientId), _connection))
            {
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }

            // Removed from the cache before commit. If a later statement throws, the transaction
            // is disposed uncommitted, but this cache entry is already gone.
            _cachedRecipientDict.Remove(recipient.RecipientId);

            //decrease Undelivered Recipients count in MailItem
            var mail = QueryFindCachedMailById(recipient.MailId);
            // When the mail is not cached, there is no count to lower, so only the recipient
            // delete is committed.
            if (mail == null)
            {
                trans.Commit();//删除收件人
                return;
            }

            // DecreaseMailItemUndeliverRecepients writes the new count inside this same
            // transaction, so that change commits or rolls back together with the recipient
            // delete.
            if (DecreaseMailItemUndeliverRecepients(mail) > 0)
            {
                trans.Commit();//删除收件人
                return;
            }

            //need delete mailitem
            using (var cmd = new SQLiteCommand(string.Format(@"DELETE FROM MailItems WHERE MailId={0}", recipient.MailId), _connection))
            {
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }

            _cachedMailDict.Remove(mail.MailId);
            trans.Commit();
            // The file is deleted only after Commit, so a failed commit never loses the message
            // body.
            DeleteMailFile(mail);
        }
    }

    /// <summary>
    /// The insert comes first because it assigns the MailId and RecipientId values that the cache
    /// step uses as keys.
    /// </summary>
    public static void SaveMailItem(MailItem item)
    {
        lock (_lockerObj)
        {
            Instance.SaveMessageDef(item);
            Instance.UpdateMailItemCacheDef(item);
        }
    }

    /// <summary>
    /// Answers from the cache only, so messages that were only loaded through LoadMailItems are not
    /// found here.
    /// </summary>
    public static MailItem FindMailItemById(long mailId)
    {
        lock (_lockerObj)
        {
            return Instance.QueryFindCachedMailById(mailId);
        }
    }

    /// <summary>
    /// Same caching rule as UpdateMailItemDef: add when absent, never overwrite an existing entry.
    /// </summary>
    private void UpdateMailItemCacheDef(MailItem item)
    {
        if (item == null)
            return;

        if (!_cachedMailDict.ContainsKey(item.MailId))
            _cachedMailDict[item.MailId] = item;

        foreach (var recipient in item.Recipients)
        {
            if (!_cachedRecipientDict.ContainsKey(recipient.RecipientId))
                _cachedRecipientDict[recipient.RecipientId] = recipient;
        }
    }

    /// <summary>
    /// Inserts the mail row and all of its recipient rows in one transaction, writing the new ids
    /// back onto the caller's objects. A null item inserts nothing.
    /// </summary>
    private void SaveMessageDef(MailItem item)
    {
        if (item == null)
            return;

        using (var trans = _connection.BeginTransaction())
        {
            using (var cmd = new SQLiteCommand(@"INSERT INTO MailItems (LocalId, OriginatingEndpoint, OriginatingDomain, Authenticator, LocalEndPoint, EnvelopeId, ReturnPath, Sender, DsnFormat, Priority,UndeliveredRecipients, Size, ReceivedTime, UpdateTime)" +
                                                "VALUES(@LocalId, @OriginatingEndpoint, @OriginatingDomain, @Authenticator, @LocalEndPoint, @EnvelopeId, @ReturnPath, @Sender, @DsnFormat, @Priority,@UndeliveredRecipients, @Size, @ReceivedTime, @UpdateTime)", _connection))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add(new SQLiteParameter("@LocalId", item.LocalId));
                cmd.Parameters.Add(new SQLiteParameter("@OriginatingEndpoint", item.OriginatingEndpoint.ToString()));
                cmd.Parameters.Add(new SQLiteParameter("@OriginatingDomain", item.OriginatingDomain));
                cmd.Parameters.Add(new SQLiteParameter("@Authenticator", item.Authenticator));
                cmd.Parameters.Add(new SQLiteParameter("@LocalEndPoint", item.LocalEndPoint.ToString()));
                cmd.Parameters.Add(new SQLiteParameter("@EnvelopeId", item.EnvelopeId));
                cmd.Parameters.Add(new SQLiteParameter("@ReturnPath", item.ReturnPath.ToString()));
                cmd.Parameters.Add(new SQLiteParameter("@Sender", item.Sender.ToString()));
                cmd.Parameters.Add(new SQLiteParameter("@DsnFormat", (long)item.DsnFormat));
                cmd.Parameters.Add(new SQLiteParameter("@Priority", (long)item.Priority));
                cmd.Parameters.Add(new SQLiteParameter("@UndeliveredRecipients", item.UndeliveredRecipients));
                cmd.Parameters.Add(new SQLiteParameter("@Size", item.Size));
                cmd.Parameters.Add(new SQLiteParameter("@ReceivedTime", item.ReceivedTime));
                cmd.Parameters.Add(new SQLiteParameter("@UpdateTime", DateTime.UtcNow));
                cmd.ExecuteNonQuery();

                // LastInsertRowId is the AUTOINCREMENT MailId just assigned on this connection.
                // Every recipient insert below is stored with it.
                item.MailId = _connection.LastInsertRowId;
            }

            var sql = @"INSERT INTO MailRecipients (MailId, Address, OriginalRecipient, RequestedDsn, DeliveryStatus, DeliveryAttempts, LastAttemptTime, NextAttemptTime, RemoteServer, RemoteServerEndPoint, ServerResponse, ReceivedTime) " +
                            @" VALUES(@MailId, @Address, @OriginalRecipient, @RequestedDsn, @DeliveryStatus, @DeliveryAttempts, @LastAttemptTime, @NextAttemptTime, @RemoteServer, @RemoteServerEndPoint, @ServerResponse, @ReceivedTime)";

            // Recipients are inserted one by one; each insert needs the MailId set above.
            foreach (var recipient in item.Recipients)
            {
                using (var cmd = new SQLiteCommand(sql, _connection))
                {
                    cmd.CommandType = CommandType.Text;

                    cmd.Parameters.Add(new SQLiteParameter("@MailId", item.MailId));
                    cmd.Parameters.Add(new SQLiteParameter("@Address", recipient.Address.ToString()));
                    cmd.Parameters.Add(new SQLiteParameter("@OriginalRecipient", recipient.OriginalRecipient));
                    cmd.Parameters.Add(new SQLiteParameter("@RequestedDsn", (long)recipient.RequestedDsn));
                    cmd.Parameters.Add(new SQLiteParameter("@DeliveryStatus", (long)recipient.DeliveryStatus));
                    cmd.Parameters.Add(new SQLiteParameter("@DeliveryAttempts", recipient.DeliveryAttempts));
                    cmd.Parameters.Add(new SQLiteParameter("@LastAttemptTime", recipient.LastAttemptTime));
                    cmd.Parameters.Add(new SQLiteParameter("@NextAttemptTime", recipient.NextAttemptTime));
                    cmd.Parameters.Add(new SQLiteParameter("@RemoteServer", recipient.RemoteServer));
                    // This column is always written as an empty string here, and SaveRecipientDef
                    // never sets it.
                    cmd.Parameters.Add(new SQLiteParameter("@RemoteServerEndPoint", ""));
                    cmd.Parameters.Add(new SQLiteParameter("@ServerResponse", recipient.ServerResponse));
                    cmd.Parameters.Add(new SQLiteParameter("@ReceivedTime", recipient.ReceivedTime));
                    cmd.ExecuteNonQuery();

                    recipient.MailId = item.MailId;
                    // Reads the id right after this recipient's insert, before the next insert on
                    // the connection replaces LastInsertRowId.
                    recipient.RecipientId = _connection.LastInsertRowId;
                }
            }
            // Nothing is visible to other readers until this point. If any insert throws, the
            // transaction is disposed without commit and rolled back, although MailId and
            // RecipientId values already written onto the objects remain set.
            trans.Commit();
        }
    }
}
