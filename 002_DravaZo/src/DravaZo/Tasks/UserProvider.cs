/*
 * Serves user accounts from a SQLite database through static methods that all go through one
 * lazily created instance, most of them under the InstanceLocker lock. Reads go through the _users
 * cache, which GetUser and GetUsers fill from the Users table; updates, password changes and
 * removals patch the cache and the rows together. Initialize must run first: it creates the
 * folder, file and table, opens the connection, and then starts a thread that every 30 seconds
 * writes changed daily sending counters of cached users back to the table. AddUser, UpdateUser and
 * ChangePassword turn plain passwords into HmacToken tokens before storing them.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using DravaZo.Extension;
using DravaZo.Throttling;
using DravaZo.User;

internal class UserProvider
{
    /// <summary>
    /// Used both to create the singleton and to serialize database and cache access, including the
    /// background rate writes.
    /// </summary>
    private static readonly object InstanceLocker = new object();
    private static UserProvider _instance = null;

    private SQLiteConnection _dbConnection;

    /// <summary>
    /// Cache of users already read, keyed without regard to case. SaveRate and the rate snapshot
    /// only see users held here, so a user never fetched is neither counted nor saved.
    /// </summary>
    private readonly Dictionary<string, UserConfig> _users =
        new Dictionary<string, UserConfig>(StringComparer.OrdinalIgnoreCase);

    private readonly string _dbFile = Path.Combine(AppPaths.DbFolder, "Users.v1.db");
    private string _dbConnString = "";

    /// <summary>
    /// Bundles a table's name with its create and drop statements. CreateTable uses the name to
    /// test for the table and runs CreateSql when it is absent.
    /// </summary>
    private struct TableDefinition
    {
        public string TableName;
        public string CreateSql;
        public string DropSql;
    }

    /// <summary>
    /// The outer test avoids taking the lock once the instance exists, and the inner test stops two
    /// racing threads from each building one.
    /// </summary>
    private static UserProvider Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (InstanceLocker)
                {
                    if (_instance == null)
                    {
                        _instance = new UserProvider();
                    }
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// Setup errors are logged instead of thrown, so a failed setup does not stop the caller.
    /// </summary>
    public static void TryInitialize()
    {
        try
        {
            Instance.Initialize();
        }
        catch (Exception ex)
        {
            ThreadLogManager.CurrentSession.LogError(ex);
        }
    }

    public static void Shutdown()
    {
        Instance.CloseDatabase();
    }

    /// <summary>
    /// Nulling the field after disposal makes a second Shutdown do nothing.
    /// </summary>
    private void CloseDatabase()
    {
        if (_dbConnection != null)
        {
            _dbConnection.Dispose();
            _dbConnection = null;
        }
    }

    private void Initialize()
    {
        var logger = ThreadLogManager.CurrentSession;
        logger.LogInfo(string.Format("Check user db folder: {0} ...", AppPaths.DbFolder));
        if (!Directory.Exists(AppPaths.DbFolder))
        {
            logger.LogInfo("User db folder doesn't exist, create it ...");
            Directory.CreateDirectory(AppPaths.DbFolder);
        }

        logger.LogInfo(string.Format("Check user db file: {0} ...", _dbFile));
        // CreateFile makes an empty database file, and CreateTables adds the table afterwards.
        if (!File.Exists(_dbFile))
        {
            logger.LogInfo("User db file doesn't exist, create user db file");
            SQLiteConnection.CreateFile(_dbFile);
        }

        logger.LogInfo("Open db connection ...");
        _dbConnString = string.Format("Data Source={0}; Version=3;", _dbFile);
        _dbConnection = new SQLiteConnection(_dbConnString);
        _dbConnection.Open();


        logger.LogInfo("Initializing user tables ...");
        CreateTables();


        // The rate thread starts last, once the connection is open and the table exists, because
        // SaveRate uses both.
        var threadSaveRate = new Thread(SaveRateTask);
        threadSaveRate.Start();

        logger.LogInfo("User provider is initialized.");
    }

    private void CreateTables()
    {
        var tables = new List<TableDefinition>();

        // Flags, limits and counts are INTEGER, times are TEXT, and SendAs holds a comma-joined
        // list.
        var tableName = "Users";
        tables.Add(new TableDefinition
        {
            TableName = tableName,
            CreateSql = string.Format(
                "CREATE TABLE {0} (User TEXT PRIMARY KEY, " +
                "Password TEXT, " +
                "IsEnabled INTEGER, " +
                "SendAs TEXT, " +
                "MaxMessageSize INTEGER, " +
                "MaxHeaderSize INTEGER, " +
                "MaxRecipientsPerMessage INTEGER, " +
                "MaxMessagesPerConnection INTEGER," +
                "MaxConnections INTEGER,  " +
                "MessageRate INTEGER, " +
                "MessageRatePerDay INTEGER, " +
                "MessageSent INTEGER, " +
                "FirstMessageSent TEXT, " +
                "LastMessageSent TEXT, " +
                "CreatedTime TEXT, " +
                "LastModified TEXT, " +
                "LastLogon TEXT)",
                tableName),
            DropSql = string.Format("DROP TABLE {0}", tableName),
        });

        for (int i = 0; i < tables.Count; i++)
        {
            // Each table is created only when sqlite_master lacks it, so an existing database
            // keeps its rows.
            CreateTable(tables[i]);
        }
    }

    /// <summary>
    /// True when sqlite_master returns a row of type table with this name; the name is bound as a
    /// parameter.
    /// </summary>
    private bool TableExists(string name)
    {
        var sql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = @Name;";
        var result = false;
        using (var command = new SQLiteCommand(sql, _dbConnection))
        {
            command.Parameters.Add(new SQLiteParameter("@Name", name));
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    result = true;
                }
            }
        }

        return result;
    }

    private void CreateTable(TableDefinition schema)
    {
        if (!TableExists(schema.TableName))
        {
            using (var command = new SQLiteCommand(schema.CreateSql, _dbConnection))
            {
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// A null or empty name returns false without a query.
    /// </summary>
    private bool UserExists(string user)
    {
        if (string.IsNullOrEmpty(user))
        {
            return false;
        }

        var sql = "SELECT * FROM Users WHERE user=@User LIMIT 1";
        using (var dbCmd = new SQLiteCommand(sql, _dbConnection))
        {
            dbCmd.CommandType = System.Data.CommandType.Text;
            dbCmd.Parameters.Add(new SQLiteParameter("@User", user));
            using (var reader = dbCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Maps one Users row to a UserConfig and rebuilds both rate counters. The minute counter is
    /// built from the limit alone. The daily counter resumes from the stored count and the first
    /// and last send times with a 24-hour window, so daily usage carries over from the table.
    /// </summary>
    private UserConfig ToUserConfig(SQLiteDataReader reader)
    {
        var userConfig = new UserConfig();
        userConfig.User = reader.GetString("User");
        userConfig.Password = reader.GetString("Password");
        userConfig.IsEnabled = reader.GetLong("IsEnabled") > 0;
        // Splitting drops empty parts, so an empty column gives an empty array and "a,,b" gives
        // two entries.
        userConfig.SendAs = reader.GetString("SendAs")
            .Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        userConfig.MaxConnections = reader.GetLong("MaxConnections");
        userConfig.MaxMessageSize = reader.GetLong("MaxMessageSize");
        userConfig.MaxHeaderSize = reader.GetLong("MaxHeaderSize");
        userConfig.MaxRecipientsPerMessage = reader.GetLong("MaxRecipientsPerMessage");
        userConfig.MaxMessagesPerConnection = reader.GetLong("MaxMessagesPerConnection");
        // The MessageRate column holds the per-minute limit and MessageRatePerDay the daily one.
        userConfig.MaxMessagesPerMinute = reader.GetLong("MessageRate");
        userConfig.MaxMessagesPerDay = reader.GetLong("MessageRatePerDay");
        userConfig.MessageSent = reader.GetLong("MessageSent");
        userConfig.FirstMessageSent = reader.GetDateTime("FirstMessageSent");
        userConfig.LastMessageSent = reader.GetDateTime("LastMessageSent");
        userConfig.CreatedTime = reader.GetDateTime("CreatedTime");
        userConfig.LastModified = reader.GetDateTime("LastModified");
        userConfig.LastLogon = reader.GetDateTime("LastLogon");
        userConfig.MinuteRate = new RateCounter(userConfig.User, (int)userConfig.MaxMessagesPerMinute);
        userConfig.DailyRate = new RateCounter(userConfig.User, (int)userConfig.MaxMessagesPerDay)
        {
            ExpirationSeconds = 24 * 60 * 60,
            StartTime = userConfig.FirstMessageSent,
            UpdateTime = userConfig.LastMessageSent,
            Rate = (int)userConfig.MessageSent
        };
        return userConfig;
    }

    /// <summary>
    /// Returns null when no row matches.
    /// </summary>
    private UserConfig GetUserByUser(string user)
    {
        var sql = "SELECT * FROM Users WHERE User=@User LIMIT 1";
        using (var dbCmd = new SQLiteCommand(sql, _dbConnection))
        {
            dbCmd.CommandType = System.Data.CommandType.Text;
            dbCmd.Parameters.Add(new SQLiteParameter("@User", user));
            using (var reader = dbCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    return ToUserConfig(reader);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Throws if the name exists or no row is inserted. Created, modified and logon times come from
    /// SQLite's datetime('now'), while the first and last send times start at the current UTC time.
    /// </summary>
    private UserConfig InsertUser(UserConfig userItem)
    {
        if (UserExists(userItem.User))
        {
            throw new Exception(string.Format("{0} has existed!", userItem.User));
        }

        const string INSERT_USER_SQL =
            "INSERT INTO Users (User, Password, IsEnabled, SendAs, MaxMessageSize, MaxHeaderSize, MaxRecipientsPerMessage, MaxMessagesPerConnection, MaxConnections, MessageRate, MessageRatePerDay, MessageSent, FirstMessageSent, LastMessageSent, CreatedTime, LastModified, LastLogon) VALUES(@User,  @Password, @IsEnabled, @SendAs, @MaxMessageSize, @MaxHeaderSize, @MaxRecipientsPerMessage, @MaxMessagesPerConnection, @MaxConnections, @MessageRate, @MessageRatePerDay, @MessageSent, @FirstMessageSent, @LastMessageSent, datetime('now'), datetime('now'), datetime('now'))";
        using (var dbCmd = new SQLiteCommand(INSERT_USER_SQL, _dbConnection))
        {
            // A null or empty SendAs is stored as an empty string, which ToUserConfig reads back
            // as an empty array.
            var sendAs = userItem.SendAs != null && userItem.SendAs.Length > 0
                ? string.Join(",", userItem.SendAs)
                : string.Empty;
            dbCmd.CommandType = System.Data.CommandType.Text;
            dbCmd.Parameters.Add(new SQLiteParameter("@User", userItem.User));
            dbCmd.Parameters.Add(new SQLiteParameter("@Password", userItem.Password));
            dbCmd.Parameters.Add(new SQLiteParameter("@IsEnabled", userItem.IsEnabled ? 1 : 0));
            dbCmd.Parameters.Add(new SQLiteParameter("@SendAs", sendAs));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxMessageSize", userItem.MaxMessageSize));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxHeaderSize", userItem.MaxHeaderSize));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxRecipientsPerMessage",
                userItem.MaxRecipientsPerMessage));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxMessagesPerConnection",
                userItem.MaxMessagesPerConnection));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxConnections", userItem.MaxConnections));
            dbCmd.Parameters.Add(new SQLiteParameter("@MessageRate", userItem.MaxMessagesPerMinute));
            dbCmd.Parameters.Add(new SQLiteParameter("@MessageRatePerDay", userItem.MaxMessagesPerDay));
            dbCmd.Parameters.Add(new SQLiteParameter("@MessageSent", userItem.MessageSent));
            dbCmd.Parameters.Add(new SQLiteParameter("@FirstMessageSent", DateTime.UtcNow));
            dbCmd.Parameters.Add(new SQLiteParameter("@LastMessageSent", DateTime.UtcNow));
            // ExecuteNonQuery returns the inserted row count; zero falls through to the exception
            // below.
            if (dbCmd.ExecuteNonQuery() > 0)
            {
                return userItem;
            }
        }

        throw new Exception(string.Format("Failed to create {0}!", userItem.User));
    }

    /// <summary>
    /// True only when at least one row was deleted.
    /// </summary>
    private bool DeleteUserByUser(string user)
    {
        var sql = "DELETE FROM Users WHERE User=@User";
        using (var dbCmd = new SQLiteCommand(sql, _dbConnection))
        {
            dbCmd.CommandType = System.Data.CommandType.Text;
            dbCmd.Parameters.Add(new SQLiteParameter("@User", user));
            if (dbCmd.ExecuteNonQuery() > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Expects newPwd to be a token already; returns false when no row has that name.
    /// </summary>
    private bool ChangePwd(string user, string newPwd)
    {
        var sql =
            "UPDATE Users SET Password=@HashedPassword, LastModified=datetime('now') WHERE User=@User";
        using (var dbCmd = new SQLiteCommand(sql, _dbConnection))
        {
            dbCmd.CommandType = System.Data.CommandType.Text;
            dbCmd.Parameters.Add(new SQLiteParameter("@User", user));
            dbCmd.Parameters.Add(new SQLiteParameter("@HashedPassword", newPwd));
            if (dbCmd.ExecuteNonQuery() > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes settings and limits but leaves MessageSent, the send times, CreatedTime and LastLogon
    /// as they are. The counters and send times are written by UpdateUserRate, and LastLogon by
    /// SaveLogon. Throws when no row matched.
    /// </summary>
    private void UpdateUserRow(UserConfig userItem)
    {
        const string USER_UPDATE_SQL =
            "UPDATE Users SET IsEnabled=@IsEnabled, Password=@Password, SendAs=@SendAs,MaxMessageSize=@MaxMessageSize, MaxHeaderSize=@MaxHeaderSize, MaxRecipientsPerMessage=@MaxRecipientsPerMessage, MaxMessagesPerConnection=@MaxMessagesPerConnection, MaxConnections=@MaxConnections, MessageRate=@MessageRate, MessageRatePerDay=@MessageRatePerDay,LastModified=datetime('now') WHERE User=@User";
        using (var dbCmd = new SQLiteCommand(USER_UPDATE_SQL, _dbConnection))
        {
            var sendAs = userItem.SendAs != null && userItem.SendAs.Length > 0
                ? string.Join(",", userItem.SendAs)
                : string.Empty;
            dbCmd.CommandType = System.Data.CommandType.Text;
            dbCmd.Parameters.Add(new SQLiteParameter("@User", userItem.User));
            dbCmd.Parameters.Add(new SQLiteParameter("@Password", userItem.Password));
            dbCmd.Parameters.Add(new SQLiteParameter("@IsEnabled", userItem.IsEnabled ? 1 : 0));
            dbCmd.Parameters.Add(new SQLiteParameter("@SendAs", sendAs));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxMessageSize", userItem.MaxMessageSize));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxHeaderSize", userItem.MaxHeaderSize));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxRecipientsPerMessage",
                userItem.MaxRecipientsPerMessage));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxConnections", userItem.MaxConnections));
            dbCmd.Parameters.Add(new SQLiteParameter("@MaxMessagesPerConnection",
                userItem.MaxMessagesPerConnection));
            dbCmd.Parameters.Add(new SQLiteParameter("@MessageRate", userItem.MaxMessagesPerMinute));
            dbCmd.Parameters.Add(new SQLiteParameter("@MessageRatePerDay", userItem.MaxMessagesPerDay));
            if (dbCmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Failed to update user, user not found!");
            }
        }
    }

    /// <summary>
    /// Persists the daily counter state that SaveRate copies in. An exception here leaves
    /// SaveRate's transaction uncommitted, so disposing it rolls back the whole batch.
    /// </summary>
    private void UpdateUserRate(UserConfig userItem)
    {
        const string USER_RATE_SQL =
            "UPDATE Users SET MessageSent=@MessageSent, FirstMessageSent=@FirstMessageSent, LastMessageSent=@LastMessageSent WHERE User=@User";
        using (var dbCmd = new SQLiteCommand(USER_RATE_SQL, _dbConnection))
        {
            dbCmd.CommandType = System.Data.CommandType.Text;
            dbCmd.Parameters.Add(new SQLiteParameter("@User", userItem.User));
            dbCmd.Parameters.Add(new SQLiteParameter("@MessageSent", userItem.MessageSent));
            dbCmd.Parameters.Add(new SQLiteParameter("@FirstMessageSent", userItem.FirstMessageSent));
            dbCmd.Parameters.Add(new SQLiteParameter("@LastMessageSent", userItem.LastMessageSent));
            if (dbCmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Failed to update user, user not found!");
            }
        }
    }

    /// <summary>
    /// Failures are swallowed so that a failed write does not turn a successful login into a
    /// failure.
    /// </summary>
    public static void RecordLogon(UserConfig userItem)
    {
        lock (InstanceLocker)
        {
            try
            {
                Instance.SaveLogon(userItem);
                return;
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Writes only LastLogon. The affected row count is ignored, so an unknown user is passed over
    /// silently.
    /// </summary>
    private void SaveLogon(UserConfig userItem)
    {
        const string USER_RATE_SQL = "UPDATE Users SET LastLogon=@LastLogon WHERE User=@User";
        using (var dbCmd = new SQLiteCommand(USER_RATE_SQL, _dbConnection))
        {
            dbCmd.CommandType = System.Data.CommandType.Text;
            dbCmd.Parameters.Add(new SQLiteParameter("@User", userItem.User));
            dbCmd.Parameters.Add(new SQLiteParameter("@LastLogon", userItem.LastLogon));
            dbCmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Counts all users, or with a filter only those whose name starts with it: filter "Ab" becomes
    /// the pattern "ab%". SQLite's LIKE ignores ASCII case, so lowering the filter does not narrow
    /// the match.
    /// </summary>
    private long CountByFilter(string filter)
    {
        var sql = "SELECT count(*) FROM users";
        if (!string.IsNullOrEmpty(filter))
        {
            sql = "SELECT count(*) FROM users WHERE user LIKE @filter";
        }

        using (var dbCmd = new SQLiteCommand(sql, _dbConnection))
        {
            dbCmd.CommandType = System.Data.CommandType.Text;
            if (!string.IsNullOrEmpty(filter))
            {
                var keyword = filter.ToLower() + "%";
                dbCmd.Parameters.Add(new SQLiteParameter("@filter", keyword));
            }

            using (var reader = dbCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    // SQLite returns count(*) as a 64-bit integer, so unboxing to long matches it.
                    return (long)reader[0];
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// offset and count are ints placed into SQLite's LIMIT offset, count form. Rows come in name
    /// order and use the same prefix filter as CountByFilter, so the two agree for paging.
    /// </summary>
    private UserConfig[] GetUsersOffset(string filter, int offset, int count)
    {
        var users = new List<UserConfig>();
        var sql = string.Format("SELECT * FROM users ORDER BY User LIMIT {0}, {1}", offset, count);
        if (!string.IsNullOrEmpty(filter))
        {
            sql = string.Format("SELECT * FROM users where User LIKE @filter ORDER BY User LIMIT {0}, {1}",
                offset, count);
        }

        using (var dbCmd = new SQLiteCommand(sql, _dbConnection))
        {
            dbCmd.CommandType = System.Data.CommandType.Text;
            if (!string.IsNullOrEmpty(filter))
            {
                var keyword = filter.ToLower() + "%";
                dbCmd.Parameters.Add(new SQLiteParameter("@filter", keyword));
            }

            using (var reader = dbCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var newUser = ToUserConfig(reader);
                    // A user already cached is returned as the cached object, so its live rate
                    // counters are not replaced by the freshly read row; new rows join the cache.
                    if (_users.ContainsKey(newUser.User))
                    {
                        users.Add(_users[newUser.User]);
                    }
                    else
                    {
                        users.Add(newUser);
                        _users.Add(newUser.User, newUser);
                    }
                }
            }
        }

        return users.ToArray();
    }

    public static UserConfig[] GetUsers(string filter, int offset, int count)
    {
        lock (InstanceLocker)
        {
            return Instance.GetUsersOffset(filter, offset, count);
        }
    }

    public static long GetUserCount(string filter)
    {
        lock (InstanceLocker)
        {
            return Instance.CountByFilter(filter);
        }
    }

    public static bool RemoveUser(string user)
    {
        lock (InstanceLocker)
        {
            // Removing a name that does not exist counts as success.
            if (!Instance.UserExists(user))
            {
                // Do not exist
                return true;
            }

            if (Instance.DeleteUserByUser(user))
            {
                if (Instance._users.ContainsKey(user))
                {
                    Instance._users.Remove(user);
                }

                return true;
            }

            return false;
        }
    }

    public static UserConfig AddUser(UserConfig userItem)
    {
        lock (InstanceLocker)
        {
            // The plain password is replaced by its token on the caller's object before the
            // insert, so the returned item carries the token.
            userItem.Password = HmacToken.CreateToken(userItem.Password);
            return Instance.InsertUser(userItem);
        }
    }

    /// <summary>
    /// Loads the current user first, to carry over what the caller's item should not change: the
    /// stored password when it is unchanged, the rate counters, the last logon and the creation
    /// time.
    /// </summary>
    public static void UpdateUser(UserConfig userItem)
    {
        var user = GetUser(userItem.User);
        if (user == null)
        {
            throw new Exception("User doesn't exist!");
        }

        // An empty password, or one equal to the stored token, keeps the stored token; anything
        // else is treated as a new plain password and hashed.
        if (string.IsNullOrEmpty(userItem.Password) || userItem.Password == user.Password)
        {
            userItem.Password = user.Password;
        }
        else
        {
            userItem.Password = HmacToken.CreateToken(userItem.Password);
        }

        lock (InstanceLocker)
        {
            if (user != null)
            {
                // Existing counters are kept so that counts in progress survive the edit, and a
                // changed limit starts a new counter. The new daily counter is flagged as changed
                // so the next SaveRate writes its state to the row.
                userItem.DailyRate = user.DailyRate;
                if (userItem.DailyRate.MaxRate != (int)userItem.MaxMessagesPerDay)
                {
                    userItem.DailyRate = new RateCounter(userItem.User, (int)userItem.MaxMessagesPerDay);
                    userItem.DailyRate.IsChanged = true;
                }

                userItem.MinuteRate = user.MinuteRate;
                if (userItem.MinuteRate.MaxRate != (int)userItem.MaxMessagesPerMinute)
                {
                    userItem.MinuteRate = new RateCounter(userItem.User, (int)userItem.MaxMessagesPerMinute);
                }

                userItem.LastLogon = user.LastLogon;
                userItem.CreatedTime = user.CreatedTime;
                userItem.LastModified = DateTime.UtcNow;
            }

            Instance.UpdateUserRow(userItem);
            // Swapping the cache entry for the updated item makes later reads and SaveRate use the
            // new settings.
            if (Instance._users.ContainsKey(userItem.User))
            {
                Instance._users[userItem.User] = userItem;
            }
        }
    }

    public static bool ChangePassword(string username, string newPwd)
    {
        lock (InstanceLocker)
        {
            // Hashes first, then updates the row; the cached object is patched only when a row
            // changed.
            var hashPwd = HmacToken.CreateToken(newPwd);
            if (Instance.ChangePwd(username, hashPwd))
            {
                if (Instance._users.ContainsKey(username))
                {
                    Instance._users[username].Password = hashPwd;
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the cache first. A miss queries the table and caches a found user, while a missing
    /// user is not cached and is queried again on the next call.
    /// </summary>
    public static UserConfig GetUser(string user)
    {
        lock (InstanceLocker)
        {
            if (Instance._users.ContainsKey(user))
            {
                return Instance._users[user];
            }

            var userItem = Instance.GetUserByUser(user);
            if (userItem != null)
            {
                Instance._users[user] = userItem;
            }

            return userItem;
        }
    }

    public static bool CanSendAs(string user, string sender)
    {
        var userItem = GetUser(user);
        if (userItem == null)
        {
            return false;
        }

        // With no SendAs entries the user may send as any address; otherwise the sender must match
        // one wildcard pattern, ignoring case.
        if (userItem.SendAs == null || userItem.SendAs.Length == 0)
        {
            return true;
        }

        foreach (var authSend in userItem.SendAs)
        {
            if (WildcardMatcher.IsMatchIgnoreCase(sender, authSend))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fails for an unknown or disabled user or a wrong password. On success it stamps LastLogon in
    /// UTC on the cached object and writes it through RecordLogon.
    /// </summary>
    public static bool ValidateLogin(string user, string password)
    {
        var userItem = GetUser(user);
        if (userItem == null)
        {
            return false;
        }

        if (!userItem.IsEnabled)
        {
            return false;
        }

        if (HmacToken.VerifyToken(userItem.Password, password))
        {
            userItem.LastLogon = DateTime.UtcNow;
            RecordLogon(userItem);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Polls every 100 ms and saves once more than 30 seconds have passed since the last save; the
    /// loop never exits.
    /// </summary>
    private void SaveRateTask()
    {
        var lastTime = DateTime.UtcNow;
        while (true)
        {
            if (DateTime.UtcNow.Subtract(lastTime).TotalSeconds > 30)
            {
                lock (InstanceLocker)
                {
                    try
                    {
                        SaveRate();
                    }
                    catch (Exception ex)
                    {
                        ThreadLogManager.CurrentSession.LogError(ex);
                    }
                }

                lastTime = DateTime.UtcNow;
                // Clears this thread's log session after each save round.
                ThreadLogManager.RemoveThreadSession();
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Writes all changed daily counters of cached users in one transaction, so either every update
    /// is committed or none is. Each counter is refreshed before IsChanged is read. For changed
    /// counters, the start time, last update and count are copied into the user and written by
    /// UpdateUserRate.
    /// </summary>
    private void SaveRate()
    {
        using (var transaction = _dbConnection.BeginTransaction())
        {
            var users = _users.Values;
            foreach (var userItem in users)
            {
                userItem.DailyRate.Refresh();
                if (userItem.DailyRate.IsChanged)
                {
                    userItem.FirstMessageSent = userItem.DailyRate.StartTime;
                    userItem.LastMessageSent = userItem.DailyRate.UpdateTime;
                    userItem.MessageSent = userItem.DailyRate.Rate;
                    UpdateUserRate(userItem);
                }
            }

            transaction.Commit();
        }
    }

    public static RateCounter[] GetRateCounters()
    {
        lock (InstanceLocker)
        {
            return Instance.GetUsersRateSnapshot();
        }
    }

    /// <summary>
    /// Returns the minute counters that have a positive rate, highest first, behind a "Total"
    /// counter holding their sum: rates 3 and 5 give Total 8, then 5, then 3.
    /// </summary>
    private RateCounter[] GetUsersRateSnapshot()
    {
        var total = 0;
        var result = new List<RateCounter>();
        foreach (var item in _users.Values)
        {
            if (item.MinuteRate.Rate > 0)
            {
                total += item.MinuteRate.Rate;
                result.Add(item.MinuteRate);
            }
        }

        // The reversed comparison sorts in descending order. List.Sort is not stable, so equal
        // rates may come in any order.
        result.Sort((x, y) =>
        {
            if (x.Rate == y.Rate)
            {
                return 0;
            }

            return x.Rate < y.Rate ? 1 : -1;
        });
        var totalRate = new RateCounter("Total", 0);
        totalRate.Rate = total;
        result.Insert(0, totalRate);
        return result.ToArray();
    }
}
