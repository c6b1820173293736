/*
 * Keeps an in-memory SQLite record of every queued mail recipient, plus a per-address-space count
 * of those recipients, so the queue can be listed, counted and purged. One lazily created instance
 * owns a single open connection. Each public static entry point, except Initialize and
 * GetMessageCount, takes the shared lock and forwards to a private method, so database work runs
 * one call at a time. Initialize must run first to open the connection and create the MessageQueue
 * and QueueStatus tables. Enqueue calls insert rows and raise counts; categorize and retry calls
 * update rows in place; dequeue and purge calls delete rows and lower the counts.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using DravaZo.Extension;
using DravaZo.Log;
using DravaZo.Mime;
using DravaZo.Outbound;

internal class QueueDatabase
    {
        /// <summary>
        /// Leaves the connection string empty; InitDatabase assigns the real value when Initialize
        /// runs.
        /// </summary>
        public QueueDatabase()
        {
            ConnectionString = "";
        }

        /// <summary>
        /// Guards both the one-time creation of the instance and every database call made through
        /// the static entry points. Monitor locks are re-entrant, so reading Instance while already
        /// holding objlock does not deadlock.
        /// </summary>
        private static readonly object objlock = new object();
        private static QueueDatabase _instance = null;
        /// <summary>
        /// Double-checked lazy creation: the first null test avoids locking once the instance
        /// exists, and the second, inside the lock, stops two threads that both saw null from
        /// creating two instances. Creating the instance does not open the database; that happens
        /// only in Initialize.
        /// </summary>
        private static QueueDatabase Instance
        {
            get

            {
                if (_instance == null)
                {
                    lock (objlock)
                    {
                        if (_instance == null)
                            _instance = new QueueDatabase();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// The only connection to the database. SQLite gives each connection to ':memory:' its own
        /// private database, so the tables exist only through this object and vanish when it
        /// closes. It stays null until InitDatabase runs.
        /// </summary>
        private SQLiteConnection _conn;
        /// <summary>
        /// Running count of MessageQueue rows. It rises by one per inserted recipient and falls by
        /// one per deleted row, or by the delete's affected row count in a purge. The database
        /// starts empty, so the count follows the table only through the changes made by this
        /// class.
        /// </summary>
        private int _enqueueCount;
        private string ConnectionString;

        /// <summary>
        /// Must be called before any other member that touches the database, because _conn is
        /// created and opened only here. A failure is written to the current session's error log
        /// and is not rethrown.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                Instance.InitDatabase();
            }
            catch (Exception ex)
            {
                ThreadLogManager.CurrentSession.LogError(ex);
            }
        }
        /// <summary>
        /// Reads the running row counter without taking objlock and without querying SQLite. It
        /// counts recipient rows, so a mail with three recipients adds 3.
        /// </summary>
        public static int GetMessageCount()
        {
            return Instance._enqueueCount;
        }
        /// <summary>
        /// Opens a fresh SQLite 3 database held in memory and creates the schema, logging progress
        /// to the calling thread's session logger. Exceptions from opening the database or creating
        /// tables propagate to Initialize.
        /// </summary>
        private void InitDatabase()
        {
            SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
            logger.LogInfo("Create db queue viewer in memory ...");
            ConnectionString = string.Format("Data Source=:memory:; Version=3;");
            _conn = new SQLiteConnection(ConnectionString);
            _conn.Open();
            logger.LogInfo("Initializing message tables ...");
            CreateTable();
            logger.LogInfo("DB Queue Viewer is initialized.");
        }

        /// <summary>
        /// Pairs a table name with the SQL text that creates that table and the SQL text that drops
        /// it. CreateTable builds one of these per table and hands each to AddTable.
        /// </summary>
        private struct TableDefinition
        {
            public string TableName;
            public string CreateSql;
            public string DropSql;
        }

        /// <summary>
        /// Create and initialize db table
        /// </summary>
        private void CreateTable()
        {
            // MessageQueue holds one row per recipient, keyed by RecipientId. Declaring that
            // column INTEGER PRIMARY KEY makes it SQLite's rowid, so inserting the same
            // RecipientId twice fails with a constraint error.
            List<TableDefinition> table_sqls = new List<TableDefinition>();
            string table_name = "MessageQueue";
            table_sqls.Add(new TableDefinition() {
                TableName = table_name,
                CreateSql = string.Format(@"CREATE TABLE {0} (RecipientId INTEGER PRIMARY KEY, MailId INTEGER, Sender TEXT, HeaderFrom TEXT, Recipient TEXT, MessageId TEXT, HeloDomain TEXT, SourceIP TEXT, Authenticator TEXT, Subject TEXT, Header1 TEXT, Header2 TEXT, Header3 TEXT, Size INTEGER, ReceivedTime TEXT, Status INTEGER, CategorizedTime TEXT, DeliveredTime TEXT, FailedTime TEXT, SendConnector TEXT, AddressSpace TEXT, RemoteServer TEXT, RemoteServerIP TEXT, ServerResponse TEXT, DeliveryAttempts INTEGER, LastAttemptTime TEXT, NextAttemptTime TEXT, IsThrottled INTEGER, UpdateTime TEXT)", table_name),
                DropSql = string.Format(@"DROP TABLE {0}", table_name)
            });
            table_name = "QueueStatus";
            // QueueStatus holds one row per address space with its recipient count. AddressSpace
            // is NOT NULL UNIQUE, so UpdateAddressSpaceCounter has to update an existing row
            // before it tries to insert one.
            table_sqls.Add(new TableDefinition()
            {
                TableName = table_name,
                CreateSql = string.Format(@"CREATE TABLE {0} (AddressSpace TEXT NOT NULL UNIQUE, MessageCount INTEGER, UpdateTime TEXT)", table_name),
                DropSql = string.Format(@"DROP TABLE {0}", table_name)
            });
            // Each table is created only when it is missing; see AddTable.
            for (int i = 0; i < table_sqls.Count; i++)
                AddTable(table_sqls[i]);
            
            // The MessageQueue index covers filtering by AddressSpace together with the UpdateTime
            // ordering used by doGetMessageJournals. IF NOT EXISTS lets this step run again
            // without error.
            string[] index_sqls = new[]
            {
                "CREATE INDEX IF NOT EXISTS idx_address_space_update_queue ON MessageQueue(AddressSpace, UpdateTime);",
                "CREATE INDEX IF NOT EXISTS idx_address_space_update_status ON QueueStatus(AddressSpace);"
            };
            foreach (string sql_index in index_sqls)
            {
                using (SQLiteCommand command = new SQLiteCommand(sql_index, this._conn))
                {
                    command.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Looks the name up in sqlite_master through a bound parameter; any returned row means a
        /// table of that name exists.
        /// </summary>
        private bool TableExists(string tableName)
        {
            string sql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = @TableName;";
            bool result = false;

            using (SQLiteCommand command = new SQLiteCommand(sql, this._conn))
            {
                command.Parameters.Add(new SQLiteParameter("@TableName", tableName));
                using (SQLiteDataReader rdr = command.ExecuteReader())
                {
                    if (rdr.Read())
                        result = true;
                }
            }
            return result;
        }

        private void AddTable(TableDefinition table_sql)
        {
            // The CREATE statement runs only when no table of that name exists, so an existing
            // table and its rows are left unchanged.
            if (TableExists(table_sql.TableName) == false)
            {
                using (SQLiteCommand command = new SQLiteCommand(table_sql.CreateSql, this._conn))
                {
                    command.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Adds the message and recipient values to an insert command
        /// </summary>
        /// <param name="item"></param>
        /// <param name="recipient"></param>
        /// <param name="insertCommand"></param>
        private void InsertMessageParameters(MailItem item, EnvelopeRecipient recipient, SQLiteCommand insertCommand)
        {
            // Binds the message-level values and the recipient's address; InsertStatusParameters
            // binds the rest. Together they cover all 28 named parameters of the insert in
            // doEnqueue, leaving only UpdateTime, which the SQL sets with datetime('now').
            // Parameters are matched by name, so the order of these calls does not matter.
            insertCommand.Parameters.Add(new SQLiteParameter("@MailId", item.MailId));
            insertCommand.Parameters.Add(new SQLiteParameter("@RecipientId", recipient.RecipientId));
            // The Sender column receives the return path, while HeaderFrom below receives
            // item.Sender.
            insertCommand.Parameters.Add(new SQLiteParameter("@Sender", item.ReturnPath.ToString()));
            // When item.Sender equals RoutingAddress.Empty, the literal text "<>" is stored in
            // place of its string form.
            insertCommand.Parameters.Add(new SQLiteParameter("@HeaderFrom", (item.Sender != RoutingAddress.Empty ? item.Sender.ToString() : "<>")));
            insertCommand.Parameters.Add(new SQLiteParameter("@Recipient", recipient.Address.ToString()));
            insertCommand.Parameters.Add(new SQLiteParameter("@MessageId", item.MessageId));
            insertCommand.Parameters.Add(new SQLiteParameter("@HeloDomain", item.OriginatingDomain));
            insertCommand.Parameters.Add(new SQLiteParameter("@SourceIP", item.OriginatingEndpoint.Address.ToString()));
            insertCommand.Parameters.Add(new SQLiteParameter("@Authenticator", item.Authenticator));
            insertCommand.Parameters.Add(new SQLiteParameter("@Subject", item.Subject));
            insertCommand.Parameters.Add(new SQLiteParameter("@Header1", item.Header1));
            insertCommand.Parameters.Add(new SQLiteParameter("@Header2", item.Header2));
            insertCommand.Parameters.Add(new SQLiteParameter("@Header3", item.Header3));
            insertCommand.Parameters.Add(new SQLiteParameter("@Size", item.Size));
            insertCommand.Parameters.Add(new SQLiteParameter("@ReceivedTime", item.ReceivedTime));
            // AddressSpace starts as the recipient's DomainPart, the same value doEnqueue passes
            // to UpdateAddressSpaceCounter as the QueueStatus key.
            insertCommand.Parameters.Add(new SQLiteParameter("@AddressSpace", recipient.Address.DomainPart));
        }
        /// <summary>
        /// Adds the delivery status values to an insert command
        /// </summary>
        /// <param name="insertCommand"></param>
        /// <param name="recipient"></param>
        private void InsertStatusParameters(SQLiteCommand insertCommand, EnvelopeRecipient recipient)
        {
            // Status, the three event times and RemoteServerIP come from a newly constructed
            // JournalMessageStatus, so a new row starts with whatever that type holds by default.
            // The connector, server, response, attempt and throttle values come from the recipient
            // as it stands when queued.
            JournalMessageStatus jrn_status = new JournalMessageStatus();
            // Status is stored as the enum's integer value; BuildJournalMessageStatus casts it
            // back.
            insertCommand.Parameters.Add(new SQLiteParameter("@Status", (int)jrn_status.Status));
            insertCommand.Parameters.Add(new SQLiteParameter("@CategorizedTime", jrn_status.CategorizedTime));
            insertCommand.Parameters.Add(new SQLiteParameter("@DeliveredTime", jrn_status.DeliveredTime));
            insertCommand.Parameters.Add(new SQLiteParameter("@FailedTime", jrn_status.FailedTime));
            insertCommand.Parameters.Add(new SQLiteParameter("@SendConnector", recipient.SendConnector));
            insertCommand.Parameters.Add(new SQLiteParameter("@RemoteServer", recipient.RemoteServer));
            insertCommand.Parameters.Add(new SQLiteParameter("@RemoteServerIP", jrn_status.RemoteServerIP));
            insertCommand.Parameters.Add(new SQLiteParameter("@ServerResponse", recipient.ServerResponse));
            insertCommand.Parameters.Add(new SQLiteParameter("@DeliveryAttempts", recipient.DeliveryAttempts));
            insertCommand.Parameters.Add(new SQLiteParameter("@LastAttemptTime", recipient.LastAttemptTime));
            insertCommand.Parameters.Add(new SQLiteParameter("@NextAttemptTime", recipient.NextAttemptTime));
            insertCommand.Parameters.Add(new SQLiteParameter("@IsThrottled", recipient.IsThrottled));

        }
        /// <summary>
        /// Adds a recipient of a message to the queue
        /// </summary>
        /// <param name="item"></param>
        /// <param name="recipient"></param>
        public static void EnqueueRecipient(MailItem item, EnvelopeRecipient recipient)
        {
            // Each public entry point runs its work inside objlock, so only one of them uses _conn
            // at a time.
            lock (objlock)
            {
                Instance.doEnqueue(item, recipient);
            }
        }
        public static void EnqueueMail(MailItem item)
        {
            // Queues every recipient of the mail through the whole-mail overload of doEnqueue.
            lock (objlock)
            {
                Instance.doEnqueue(item);
            }
        }
        /// <summary>
        /// Applies one recipient's current DeliveryStatus to its row; doUpdateMessageState decides
        /// whether that updates or deletes it.
        /// </summary>
        public static void UpdateRecipient(EnvelopeRecipient item)
        {
            lock (objlock)
            {
                Instance.doUpdateMessageState(item);
            }
        }
        /// <summary>
        /// Sub routine for update status of queue items
        /// </summary>
        /// <param name="items"></param>
        public static void UpdateRecipients(EnvelopeRecipient[] items)
        {
            lock (objlock)
            {
                // Batch form of UpdateRecipient; the whole array is applied during one hold of the
                // lock.
                Instance.doUpdateDeliveryState(items);
            }
        }
        private void doUpdateDeliveryState(EnvelopeRecipient[] items)
        {
            // Applies each recipient's status in array order and commits once, after the last
            // item.
            using (SQLiteTransaction trans = this._conn.BeginTransaction())
            {
                foreach (EnvelopeRecipient item in items)
                    doUpdateMessageState(item);
                trans.Commit();
            }
        }
        /// <summary>
        /// Internal routine for update status of tx queue item
        /// </summary>
        /// <param name="item"></param>
        private void doUpdateMessageState(EnvelopeRecipient item)
        {
            switch (item.DeliveryStatus)
            {
                // Categorized only stamps the categorized time, status and send connector on the
                // existing row.
                case RecipientDeliveryStatus.Categorized:
                    doUpdateCategorized(item);
                    break;

                // Both temporary-failure statuses copy the attempt count, times, server and
                // response from the recipient.
                case RecipientDeliveryStatus.TempFail:
                case RecipientDeliveryStatus.TempFailAndDelayed:
                    doUpdateRetry(item);
                    break;

                // These four statuses end the recipient's stay in the queue, so its row is deleted
                // and both counters are lowered.
                case RecipientDeliveryStatus.Expired:
                case RecipientDeliveryStatus.PermantFail:
                case RecipientDeliveryStatus.Dropped:
                case RecipientDeliveryStatus.Delivered:
                    Dequeue(item);
                    break;

                // Any other status leaves the database unchanged.
                default:
                    break;
            }
        }
        /// <summary>
        /// Adds all recipients of a message to the queue
        /// </summary>
        /// <param name="item"></param>
        private void doEnqueue(MailItem item)
        {
            // All recipients are inserted inside one transaction and committed together. If an
            // insert throws, for instance on a RecipientId already present, the transaction is
            // disposed without Commit, and disposing an uncommitted ADO.NET transaction rolls back
            // the rows inserted earlier in the loop.
            using (SQLiteTransaction trans = this._conn.BeginTransaction())
            {
                string sql = @"INSERT INTO MessageQueue (RecipientId, MailId, Sender, HeaderFrom, Recipient, MessageId, HeloDomain, SourceIP, Authenticator, Subject, Header1, Header2, Header3, Size, ReceivedTime, Status, CategorizedTime, DeliveredTime, FailedTime, SendConnector, AddressSpace, RemoteServer, RemoteServerIP, ServerResponse, DeliveryAttempts, LastAttemptTime, NextAttemptTime, IsThrottled, UpdateTime)" +
                    "VALUES(@RecipientId, @MailId, @Sender, @HeaderFrom, @Recipient, @MessageId, @HeloDomain, @SourceIP, @Authenticator, @Subject, @Header1, @Header2, @Header3, @Size, @ReceivedTime, @Status, @CategorizedTime, @DeliveredTime, @FailedTime, @SendConnector, @AddressSpace, @RemoteServer, @RemoteServerIP, @ServerResponse, @DeliveryAttempts, @LastAttemptTime, @NextAttemptTime, @IsThrottled,  datetime('now'))";
                foreach (EnvelopeRecipient recipient in item.Recipients)
                {
                    // A new command is built for each recipient because each one gets its own
                    // parameter set.
                    using (SQLiteCommand cmdInsert = new SQLiteCommand(sql, this._conn))
                    {
                        cmdInsert.CommandType = System.Data.CommandType.Text;
                        this.InsertMessageParameters(item, recipient, cmdInsert);
                        this.InsertStatusParameters(cmdInsert, recipient);
                        cmdInsert.ExecuteNonQuery();
                        // Counted per recipient row, not per mail.
                        this._enqueueCount++;
                    }
                    // Raises the recipient's domain count in QueueStatus inside the same
                    // transaction. For example, two recipients at one domain take its MessageCount
                    // from absent to 1, then to 2.
                    this.UpdateAddressSpaceCounter(recipient.Address.DomainPart);
                }
                trans.Commit();
            }
        }
        /// <summary>
        /// Adds a recipient of a message to the queue
        /// </summary>
        /// <param name="item"></param>
        /// <param name="recipient"></param>
        private void doEnqueue(MailItem item, EnvelopeRecipient recipient)
        {
            // Same insert as the whole-mail overload, limited to the one given recipient; the row
            // insert and its QueueStatus increment commit together.
            using (SQLiteTransaction trans = this._conn.BeginTransaction())
            {
                string sql = @"INSERT INTO MessageQueue (RecipientId, MailId, Sender, HeaderFrom, Recipient, MessageId, HeloDomain, SourceIP, Authenticator, Subject, Header1, Header2, Header3, Size, ReceivedTime, Status, CategorizedTime, DeliveredTime, FailedTime, SendConnector, AddressSpace, RemoteServer, RemoteServerIP, ServerResponse, DeliveryAttempts, LastAttemptTime, NextAttemptTime, IsThrottled, UpdateTime)" +
                    "VALUES(@RecipientId, @MailId, @Sender, @HeaderFrom, @Recipient, @MessageId, @HeloDomain, @SourceIP, @Authenticator, @Subject, @Header1, @Header2, @Header3, @Size, @ReceivedTime, @Status, @CategorizedTime, @DeliveredTime, @FailedTime, @SendConnector, @AddressSpace, @RemoteServer, @RemoteServerIP, @ServerResponse, @DeliveryAttempts, @LastAttemptTime, @NextAttemptTime, @IsThrottled,  datetime('now'))";
                using (SQLiteCommand cmdInsert = new SQLiteCommand(sql, this._conn))
                {
                    cmdInsert.CommandType = System.Data.CommandType.Text;
                    this.InsertMessageParameters(item, recipient, cmdInsert);
                    this.InsertStatusParameters(cmdInsert, recipient);
                    cmdInsert.ExecuteNonQuery();
                    this._enqueueCount++;
                }
                this.UpdateAddressSpaceCounter(recipient.Address.DomainPart);
                trans.Commit();
            }
        }
        /// <summary>
        /// Subroutine for removing queue item from queue table
        /// </summary>
        /// <param name="res"></param>
        public static void RemoveRecipientResult(RecipientSmtpResult res)
        {
            // RemoveRecipientResult, DeleteRecipientResult and DiscardRecipientResult all reach
            // doDequeue and have the same effect.
            lock (objlock)
            {
                Instance.doDequeue(res);
            }
        }
        /// <summary>
        /// Subroutine for removing queue item from queue table
        /// </summary>
        /// <param name="item"></param>
        private void Dequeue(EnvelopeRecipient item)
        {
            // Deletes the row by RecipientId. Counters are lowered only when a row was actually
            // removed, so dequeuing the same recipient twice, or one never enqueued, leaves
            // _enqueueCount and QueueStatus unchanged.
            using (SQLiteTransaction trans = this._conn.BeginTransaction())
            {
                string sql = @"DELETE FROM MessageQueue WHERE RecipientId=@RecipientId";
                bool dequeued = false;
                using (SQLiteCommand cmdDelete = new SQLiteCommand(sql, this._conn))
                {
                    cmdDelete.CommandType = System.Data.CommandType.Text;
                    cmdDelete.Parameters.Add(new SQLiteParameter("@RecipientId", item.RecipientId));
                    // ExecuteNonQuery returns the number of rows deleted, which is 0 or 1 because
                    // RecipientId is the primary key.
                    dequeued = (cmdDelete.ExecuteNonQuery() > 0);
                    if (dequeued)
                        this._enqueueCount--;
                }
                // The QueueStatus key is taken from the recipient's current address domain, not
                // from the row's stored AddressSpace column.
                string addressSpace = item.Address.DomainPart;
                if (dequeued)
                    this.DecreaseAddressSpaceCounter(addressSpace);
                trans.Commit();
            }
        }
        /// <summary>
        /// Subroutine for removing queue item from queue table
        /// </summary>
        /// <param name="res"></param>
        private void doDequeue(RecipientSmtpResult res)
        {
            // Delegates using the recipient carried by the SMTP result.
            Dequeue(res.Recipient);
        }
        /// <summary>
        /// Null or empty address spaces are ignored. This matches UpdateAddressSpaceCounter, which
        /// never creates a row for them.
        /// </summary>
        private void DecreaseAddressSpaceCounter(string addressSpace)
        {
            if (string.IsNullOrEmpty(addressSpace))
                return;

            // Decrements in SQL. If no row exists for the key, nothing is updated and the delete
            // step below is skipped.
            string sql = @"UPDATE QueueStatus SET UpdateTime=datetime('now'), MessageCount=MessageCount-1 WHERE AddressSpace=@AddressSpace";
            bool updated = false;

            // Update message count, if record is exist
            using (SQLiteCommand cmdUpdate = new SQLiteCommand(sql, this._conn))
            {
                cmdUpdate.CommandType = System.Data.CommandType.Text;
                cmdUpdate.Parameters.Add(new SQLiteParameter("@AddressSpace", addressSpace));
                updated = (cmdUpdate.ExecuteNonQuery() > 0);
            }
            // delete record, if message count < 1
            if (updated)
            {
                // Removes the row once its count falls below 1. For example, a count of 1 becomes
                // 0 and the row disappears, so QueueStatus lists only address spaces that still
                // have queued recipients.
                sql = @"DELETE FROM QueueStatus WHERE AddressSpace=@AddressSpace AND MessageCount<1";
                using (SQLiteCommand cmdDelete = new SQLiteCommand(sql, this._conn))
                {
                    cmdDelete.CommandType = System.Data.CommandType.Text;
                    cmdDelete.Parameters.Add(new SQLiteParameter("@AddressSpace", addressSpace));
                    updated = (cmdDelete.ExecuteNonQuery() > 0);
                }
            }
        }
        /// <summary>
        /// Update-then-insert: first try to add one to an existing row, and insert a new row with
        /// count 1 only when no row matched. Both steps run while a locked entry point holds
        /// objlock, so no other such call can insert the same key in between and trip the UNIQUE
        /// constraint.
        /// </summary>
        private void UpdateAddressSpaceCounter(string addressSpace)
        {
            if (string.IsNullOrEmpty(addressSpace))
                return;

            // Update message count, if record is exist
            using (SQLiteCommand cmdUpdate = new SQLiteCommand(@"UPDATE QueueStatus Set UpdateTime=datetime('now'), MessageCount=MessageCount+1 WHERE AddressSpace=@AddressSpace", this._conn))
            {
                cmdUpdate.CommandType = System.Data.CommandType.Text;
                cmdUpdate.Parameters.Add(new SQLiteParameter("@AddressSpace", addressSpace));
                // A positive affected count means the row existed and was incremented, so the
                // insert is skipped.
                if (cmdUpdate.ExecuteNonQuery() > 0)
                    return;
            }
            // insert record, if record is new
            using (SQLiteCommand cmdInsert = new SQLiteCommand(@"INSERT INTO QueueStatus (AddressSpace, MessageCount, UpdateTime) VALUES(@AddressSpace, 1, datetime('now')) ", this._conn))
            {
                cmdInsert.CommandType = System.Data.CommandType.Text;
                cmdInsert.Parameters.Add(new SQLiteParameter("@AddressSpace", addressSpace));
                cmdInsert.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes queue item of a delivery result
        /// </summary>
        /// <param name="smtpResult"></param>
        public static void DeleteRecipientResult(RecipientSmtpResult smtpResult)
        {
            lock (objlock)
            {
                // Same path as RemoveRecipientResult.
                Instance.doDequeue(smtpResult);
            }
        }
        /// <summary>
        /// Removes queue item of a delivery result
        /// </summary>
        /// <param name="smtpResult"></param>
        public static void DiscardRecipientResult(RecipientSmtpResult smtpResult)
        {
            lock (objlock)
            {
                // Same path as RemoveRecipientResult.
                Instance.doDequeue(smtpResult);
            }
        }
        /// <summary>
        /// Update status of queue item
        /// </summary>
        /// <param name="item"></param>
        public static void CategorizeRecipient(EnvelopeRecipient item)
        {
            lock (objlock)
            {
                // Updates a single recipient's row without opening a transaction of its own.
                Instance.doUpdateCategorized(item);
            }
        }
        /// <summary>
        /// Update status of queue items of a message
        /// </summary>
        /// <param name="item"></param>
        /// <param name="sSendConnector"></param>
        /// <param name="sAddressSpace"></param>
        public static void CategorizeMail(MailItem item, string sSendConnector, string sAddressSpace)
        {
            lock (objlock)
            {
                // Marks every recipient of the mail as categorized, using the connector and
                // address space supplied by the caller.
                Instance.doUpdateCategorized(item, sSendConnector, sAddressSpace);
            }
        }
        /// <summary>
        /// Register categorized message
        /// </summary>
        /// <param name="item"></param>
        /// <param name="sSendConnector"></param>
        /// <param name="sAddressSpace"></param>
        private void doUpdateCategorized(MailItem item, string sSendConnector, string sAddressSpace)
        {
            // Prepare update command
            string sql = @"UPDATE MessageQueue SET UpdateTime=datetime('now'), CategorizedTime=datetime('now'), Status=@Status, SendConnector=@SendConnector, AddressSpace=@AddressSpace WHERE RecipientId=@RecipientId";
            // All recipients are updated in one transaction. This rewrites the AddressSpace column
            // of MessageQueue only; the QueueStatus counts stay under the domain used at enqueue
            // time.
            using (SQLiteTransaction trans = this._conn.BeginTransaction())
            {
                // Update each recipient status
                foreach (EnvelopeRecipient recipient in item.Recipients)
                {
                    using (SQLiteCommand cmdUpdate = new SQLiteCommand(sql, this._conn))
                    {
                        // Update set and categorize
                        cmdUpdate.CommandType = System.Data.CommandType.Text;
                        // Status is stored as the integer value of MessageStatus.Categorized.
                        cmdUpdate.Parameters.Add(new SQLiteParameter("@Status", (int)MessageStatus.Categorized));
                        cmdUpdate.Parameters.Add(new SQLiteParameter("@RecipientId", recipient.RecipientId));
                        cmdUpdate.Parameters.Add(new SQLiteParameter("@SendConnector", sSendConnector));
                        cmdUpdate.Parameters.Add(new SQLiteParameter("@AddressSpace", sAddressSpace));
                        // A recipient that has no row updates nothing and raises no error.
                        cmdUpdate.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }
        /// <summary>
        /// Register categorized message
        /// </summary>
        /// <param name="item"></param>
        private void doUpdateCategorized(EnvelopeRecipient item)
        {
            // Prepare update command
            const string sql = @"UPDATE MessageQueue SET UpdateTime=datetime('now'), CategorizedTime=datetime('now'), Status=@Status, SendConnector=@SendConnector WHERE RecipientId=@RecipientId";
            // Unlike the mail overload, this keeps the stored AddressSpace and takes the connector
            // from the recipient itself.
            using (SQLiteCommand cmdUpdate = new SQLiteCommand(sql, this._conn))
            {
                // Update set and categorize
                cmdUpdate.CommandType = System.Data.CommandType.Text;
                cmdUpdate.Parameters.Add(new SQLiteParameter("@Status", (int)MessageStatus.Categorized));
                cmdUpdate.Parameters.Add(new SQLiteParameter("@RecipientId", item.RecipientId));
                cmdUpdate.Parameters.Add(new SQLiteParameter("@SendConnector", item.SendConnector));
                cmdUpdate.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Register retry message
        /// </summary>
        /// <param name="smtpResult"></param>
        /// <param name="scheduleRetryMin"></param>
        public static void RecordDeliveryAttempt(RecipientSmtpResult smtpResult, int scheduleRetryMin)
        {
            lock (objlock)
            {
                // Records one failed attempt and schedules the next one scheduleRetryMin minutes
                // from now.
                Instance.doUpdateRetry(smtpResult, scheduleRetryMin);
            }
        }
        /// <summary>
        /// Register retry message
        /// </summary>
        /// <param name="smtpResult"></param>
        /// <param name="scheduleRetryMin"></param>
        private void doUpdateRetry(RecipientSmtpResult smtpResult, int scheduleRetryMin)
        {
            // Prepare command update table
            string sql = string.Format(@"UPDATE MessageQueue SET UpdateTime=datetime('now'), LastAttemptTime=datetime('now'), DeliveryAttempts=DeliveryAttempts + 1, NextAttemptTime=datetime('now', '{0} minutes'), RemoteServer=@RemoteServer, ServerResponse=@ServerResponse WHERE RecipientId=@RecipientId", scheduleRetryMin);
            // scheduleRetryMin is formatted into the modifier text, so 15 gives datetime('now',
            // '15 minutes'). A call at 10:00:00 UTC then sets LastAttemptTime to 10:00:00 and
            // NextAttemptTime to 10:15:00. DeliveryAttempts is incremented by the database rather
            // than copied from the caller.
            using (SQLiteCommand cmdUpdate = new SQLiteCommand(sql, this._conn))
            {
                // Update receipt and doing retry
                cmdUpdate.CommandType = System.Data.CommandType.Text;
                cmdUpdate.Parameters.Add(new SQLiteParameter("@RecipientId", smtpResult.Recipient.RecipientId));
                cmdUpdate.Parameters.Add(new SQLiteParameter("@RemoteServer", smtpResult.Response.Server));
                // The stored response text is whatever the response's ToMax512String() returns.
                cmdUpdate.Parameters.Add(new SQLiteParameter("@ServerResponse", smtpResult.Response.ToMax512String()));
                cmdUpdate.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Update status of queue item
        /// </summary>
        /// <param name="item"></param>
        private void doUpdateRetry(EnvelopeRecipient item)
        {
            // Prepare command update table
            string sql = string.Format(@"UPDATE MessageQueue SET UpdateTime=datetime('now'), LastAttemptTime=@LastAttemptTime, DeliveryAttempts=@DeliveryAttempts, NextAttemptTime=@NextAttemptTime, RemoteServer=@RemoteServer, ServerResponse=@ServerResponse WHERE RecipientId=@RecipientId");
            // On this path the recipient object, not the table, supplies DeliveryAttempts and both
            // attempt times, which are copied over as they stand.
            using (SQLiteCommand cmdUpdate = new SQLiteCommand(sql, this._conn))
            {
                // Update receipt and doing retry
                cmdUpdate.CommandType = System.Data.CommandType.Text;
                cmdUpdate.Parameters.Add(new SQLiteParameter("@RecipientId", item.RecipientId));
                cmdUpdate.Parameters.Add(new SQLiteParameter("@LastAttemptTime", item.LastAttemptTime));
                cmdUpdate.Parameters.Add(new SQLiteParameter("@NextAttemptTime", item.NextAttemptTime));
                cmdUpdate.Parameters.Add(new SQLiteParameter("@DeliveryAttempts", item.DeliveryAttempts));
                cmdUpdate.Parameters.Add(new SQLiteParameter("@RemoteServer", item.RemoteServer));
                cmdUpdate.Parameters.Add(new SQLiteParameter("@ServerResponse", item.ServerResponse));
                cmdUpdate.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Counts queued messages matching the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static long CountMessages(QueueFilter filter)
        {
            lock (objlock)
            {
                // Exceptions from the count query are written to the console, and the method then
                // returns 0.
                try
                {
                    return Instance.doCountMessageJournals(filter);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 0;
                }
            }
        }
        /// <summary>
        /// Gets journal of queued messages from start position and count of the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static JournalItem[] GetJournal(QueueFilter filter)
        {
            lock (objlock)
            {
                // Unlike CountMessages, exceptions from this query propagate to the caller.
                return Instance.doGetMessageJournals(filter);
            }
        }
        /// <summary>
        /// Removing message queue
        /// </summary>
        /// <param name="recipientIds"></param>
        public static void RemoveRecipients(long[] recipientIds)
        {
            // The rows are removed while the lock is held; the ids reach
            // JournalService.AbortRecipients only after the lock is released.
            lock (objlock)
            {
                Instance.doRemoveMessageQueue(recipientIds);
            }
            JournalService.AbortRecipients(recipientIds);
        }
        /// <summary>
        /// Removing message queue
        /// </summary>
        /// <param name="recipientIds"></param>
        private void doRemoveMessageQueue(long[] recipientIds)
        {
            // Each id is handled inside one shared transaction: look up the stored AddressSpace,
            // delete the row, and lower both counters only if a row was removed. Unknown ids are
            // skipped without error.
            using (SQLiteTransaction trans = this._conn.BeginTransaction())
            {
                // LIMIT 0, 1 returns at most the first matching row.
                string sql_getAddress = @"SELECT AddressSpace FROM MessageQueue WHERE RecipientId=@RecipientId LIMIT 0, 1";
                string sql_delete = @"DELETE FROM MessageQueue WHERE RecipientId=@RecipientId";

                foreach (long recipientId in recipientIds)
                {
                    // get address space by recipientId
                    string addressSpace = string.Empty;
                    using (SQLiteCommand cmdSelect = new SQLiteCommand(sql_getAddress, this._conn))
                    {
                        cmdSelect.CommandType = System.Data.CommandType.Text;
                        cmdSelect.Parameters.Add(new SQLiteParameter("@RecipientId", recipientId));
                        using (SQLiteDataReader rdr = cmdSelect.ExecuteReader())
                        {
                            // If no row matches, addressSpace stays empty. The delete that follows
                            // then removes nothing, so no counter is touched.
                            if (rdr.Read())
                                addressSpace = rdr.GetString("AddressSpace");
                        }
                    }
                    // delete recipient message from queue
                    bool dequeued = false;
                    using (SQLiteCommand cmdDelete = new SQLiteCommand(sql_delete, this._conn))
                    {
                        cmdDelete.CommandType = System.Data.CommandType.Text;
                        cmdDelete.Parameters.Add(new SQLiteParameter("@RecipientId", recipientId));
                        if (cmdDelete.ExecuteNonQuery() > 0)
                            dequeued = true;
                    }
                    // delete address space counter
                    if (dequeued)
                    {
                        // Uses the AddressSpace column as stored, which CategorizeMail may have
                        // rewritten.
                        this._enqueueCount--;
                        DecreaseAddressSpaceCounter(addressSpace);
                    }
                }

                trans.Commit();
            }
        }
        /// <summary>
        /// Flush all messages queue of an address space
        /// </summary>
        /// <param name="sAddressSpace"></param>
        public static void RemoveAddressSpace(string sAddressSpace)
        {
            // The ids are read and the rows deleted during one hold of the lock, so no locked
            // enqueue can add a row for the address space between the two steps. Passing "*"
            // selects every address space.
            long[] recipientIds = null;
            lock (objlock)
            {
                recipientIds = Instance.doGetMessageRecipientIds(sAddressSpace);
                Instance.doPurgeMessageQueue(sAddressSpace);
            }
            JournalService.AbortRecipients(recipientIds);
        }
        public static long[] GetRecipientIds(string sAddressSpace)
        {
            lock (objlock)
            {
                // The lock is held only for the read, so the returned ids can change as soon as
                // the lock is released.
                return Instance.doGetMessageRecipientIds(sAddressSpace);
            }
        }
        /// <summary>
        /// Flush all messages queue of an address space
        /// </summary>
        /// <param name="sAddressSpace"></param>
        private void doPurgeMessageQueue(string sAddressSpace)
        {
            // "*" is the wildcard that empties both tables entirely; any other value deletes only
            // the rows whose AddressSpace equals it.
            string sql_message = (string.Compare(sAddressSpace, "*") != 0) ? @"DELETE FROM MessageQueue WHERE AddressSpace=@AddressSpace" : @"DELETE FROM MessageQueue";
            string sql_queue = (string.Compare(sAddressSpace, "*") != 0) ? @"DELETE FROM QueueStatus WHERE AddressSpace=@AddressSpace" : @"DELETE FROM QueueStatus";
            using (SQLiteTransaction trans = this._conn.BeginTransaction())
            {
                using (SQLiteCommand cmdDelete = new SQLiteCommand(sql_message, this._conn))
                {
                    cmdDelete.CommandType = System.Data.CommandType.Text;
                    if (string.Compare(sAddressSpace, "*") != 0)
                        cmdDelete.Parameters.Add(new SQLiteParameter("@AddressSpace", sAddressSpace));
                    // The counter drops by the number of rows actually deleted. For example, a
                    // count of 10 with 3 rows for the address space becomes 7.
                    this._enqueueCount -= cmdDelete.ExecuteNonQuery();
                }
                // The matching QueueStatus rows are deleted outright rather than decremented,
                // since every recipient they counted was just removed.
                using (SQLiteCommand cmdDelete = new SQLiteCommand(sql_queue, this._conn))
                {
                    cmdDelete.CommandType = System.Data.CommandType.Text;
                    if (string.Compare(sAddressSpace, "*") != 0)
                        cmdDelete.Parameters.Add(new SQLiteParameter("@AddressSpace", sAddressSpace));
                    cmdDelete.ExecuteNonQuery();
                }
                trans.Commit();
            }
        }
        /// <summary>
        /// Gets recipient ids of queued messages by address space
        /// </summary>
        /// <param name="sAddressSpace"></param>
        /// <returns></returns>
        private long[] doGetMessageRecipientIds(string sAddressSpace)
        {
            // Follows the same "*" convention as doPurgeMessageQueue: the wildcard returns every
            // queued RecipientId, and any other value returns only the ids whose stored
            // AddressSpace matches. A value with no match yields an empty array.
            List<long> recipientIds = new List<long>();
            string sql_select = (string.Compare(sAddressSpace, "*") != 0) ? @"SELECT RecipientId FROM MessageQueue WHERE AddressSpace=@AddressSpace" : @"SELECT RecipientId FROM MessageQueue";
            using (SQLiteCommand Command = new SQLiteCommand(sql_select, this._conn))
            {
                Command.CommandType = System.Data.CommandType.Text;
                if (string.Compare(sAddressSpace, "*") != 0)
                    Command.Parameters.Add(new SQLiteParameter("@AddressSpace", sAddressSpace));
                using (SQLiteDataReader rdr = Command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        recipientIds.Add(rdr.GetLong("RecipientId"));
                    }
                }
            }
            return recipientIds.ToArray();
        }
        /// <summary>
        /// Counts address space statuses matching the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static long CountStatuses(QueueFilter filter)
        {
            lock (objlock)
            {
                // Counts QueueStatus rows, one per address space, not individual recipients.
                return Instance.doCountQueueStatus(filter);
            }
        }
        /// <summary>
        /// Gets address space statuses from start position and count of the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static QueueStatus[] GetQueueStatuses(QueueFilter filter)
        {
            lock (objlock)
            {
                return Instance.doGetQueueStatus(filter);
            }
        }
        /// <summary>
        /// Counts address space statuses matching the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private long doCountQueueStatus(QueueFilter filter)
        {
            // filter.ToFilter() is inserted into the SQL text as returned. AddParameters then
            // binds @AddressSpace, but only when filter.AddressSpace is non-empty.
            using (SQLiteCommand cmd = new SQLiteCommand(string.Format(@"SELECT COUNT(*) from QueueStatus {0}", filter.ToFilter() ), this._conn))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                AddParameters(filter, cmd);

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        return rdr.GetLong(0);
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Gets address space statuses from start position and count of the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private QueueStatus[] doGetQueueStatus(QueueFilter filter)
        {
            List<QueueStatus> statuses = new List<QueueStatus>();
            // LIMIT Start, Count skips Start rows and returns up to Count rows. For example, Start
            // 20 and Count 10 return the 21st through 30th matching rows.
            using (SQLiteCommand cmd = new SQLiteCommand(string.Format(@"SELECT AddressSpace, MessageCount, UpdateTime FROM QueueStatus {0} LIMIT {1}, {2}", filter.ToFilter(), filter.Start, filter.Count), this._conn))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                AddParameters(filter, cmd);

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        string sAddressSpace = rdr.GetString("AddressSpace");
                        long lMessageCount = rdr.GetLong("MessageCount");
                        DateTime updateTime = rdr.GetDateTime("UpdateTime");
                        // MessageCount maps to Count and UpdateTime maps to Updated.
                        statuses.Add(new QueueStatus() { AddressSpace = sAddressSpace, Count = lMessageCount, Updated = updateTime });
                    }
                }
            }
            return statuses.ToArray();
        }
        /// <summary>
        /// Gets journal of queued messages from start position and count of the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private JournalItem[] doGetMessageJournals(QueueFilter filter)
        {
            List<JournalItem> jrns = new List<JournalItem>();
            string sTable = "MessageQueue";
            // Rows are ordered by newest UpdateTime first before LIMIT applies, so Start 0 gives
            // the most recently changed recipients. Every insert and update in this class sets
            // UpdateTime to the current time.
            string sql = string.Format(@"SELECT * FROM {0} {1} {2} LIMIT {3}, {4}", sTable, filter.ToFilter(), "ORDER BY UpdateTime DESC", filter.Start, filter.Count);
            // Id numbers the items of this page from 1 and restarts on each call, so it is a
            // position in the result and not the RecipientId. The first item of the page at Start
            // 20 still gets Id 1.
            long Id = 1;
            using (SQLiteCommand cmd = new SQLiteCommand(sql, this._conn))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                AddParameters(filter, cmd);

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        JournalItem jrn = new JournalItem();
                        jrn.Id = Id++;
                        // Each row is split into a message part and a status part by the two Build
                        // helpers, which read columns by name from SELECT *.
                        jrn.Updated = rdr.GetDateTime("UpdateTime");
                        jrn.Message = BuildJournalMessage(rdr);
                        jrn.Status = BuildJournalMessageStatus(rdr);

                        jrns.Add(jrn);
                    }
                }
            }
            return jrns.ToArray();
        }

        private void AddParameters(QueueFilter filter, SQLiteCommand cmd)
        {
            if (!string.IsNullOrEmpty(filter.AddressSpace))
            {
                cmd.Parameters.Add(new SQLiteParameter("@AddressSpace", filter.AddressSpace));
            }
        }

        /// <summary>
        /// Counts queued messages matching the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        private long doCountMessageJournals(QueueFilter filter)
        {
            string sTable = "MessageQueue";
            // Same filter text and parameter binding as the paged query, without LIMIT, so the
            // result is the total number of matching recipient rows.
            using (SQLiteCommand cmd = new SQLiteCommand(string.Format(@"SELECT COUNT(*) FROM {0} {1}", sTable, filter.ToFilter()), this._conn))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                AddParameters(filter, cmd);

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        // SQLite returns COUNT(*) as a 64-bit integer boxed as an object, so a
                        // direct cast to long unboxes it.
                        return (long)rdr[0];
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the columns written by InsertMessageParameters back into a JournalMessage; each
        /// name here must match a MessageQueue column name.
        /// </summary>
        private JournalMessage BuildJournalMessage(SQLiteDataReader rdr)
        {
            return new JournalMessage()
            {
                MailId = rdr.GetLong("MailId"),
                RecipientId = rdr.GetLong("RecipientId"),
                Sender = rdr.GetString("Sender"),
                HeaderFrom = rdr.GetString("HeaderFrom"),
                Recipient = rdr.GetString("Recipient"),
                MessageId = rdr.GetString("MessageId"),
                HeloDomain = rdr.GetString("HeloDomain"),
                SourceIP = rdr.GetString("SourceIP"),
                Authenticator = rdr.GetString("Authenticator"),
                Subject = rdr.GetString("Subject"),
                Header1 = rdr.GetString("Header1"),
                Header2 = rdr.GetString("Header2"),
                Header3 = rdr.GetString("Header3"),
                Size = rdr.GetLong("Size"),
                ReceivedTime = rdr.GetDateTime("ReceivedTime")
            };
        }

        /// <summary>
        /// Rebuilds the status part of a row. Status is cast from its stored integer to
        /// MessageStatus, the AddressSpace column becomes AddressSpaceOrRule, and IsThrottled is
        /// true for any stored value above 0.
        /// </summary>
        private JournalMessageStatus BuildJournalMessageStatus(SQLiteDataReader rdr)
        {
            return new JournalMessageStatus()
            {
                Status = (MessageStatus)rdr.GetLong("Status"),
                CategorizedTime = rdr.GetDateTime("CategorizedTime"),
                DeliveredTime = rdr.GetDateTime("DeliveredTime"),
                FailedTime = rdr.GetDateTime("FailedTime"),
                SendConnector = rdr.GetString("SendConnector"),
                AddressSpaceOrRule = rdr.GetString("AddressSpace"),
                RemoteServer = rdr.GetString("RemoteServer"),
                RemoteServerIP = rdr.GetString("RemoteServerIP"),
                ServerResponse = rdr.GetString("ServerResponse"),
                DeliveryAttempts = rdr.GetLong("DeliveryAttempts"),
                LastAttemptTime = rdr.GetDateTime("LastAttemptTime"),
                NextAttemptTime = rdr.GetDateTime("NextAttemptTime"),
                IsThrottled = (rdr.GetLong("IsThrottled") > 0)
            };
        }

    }
