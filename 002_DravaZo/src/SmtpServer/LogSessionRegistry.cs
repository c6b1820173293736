using DravaZo.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal class LogSessionRegistry
{
    /// <summary>
    /// Ids 1 to 32 come from a reusable slot table and slot 0 is never handed out. Later ids start
    /// at 96, so the two ranges never overlap.
    /// </summary>
    private const int MaxPooledIds = 32;
    private static Dictionary<int, SmtpSessionLogger> _sessions = new Dictionary<int, SmtpSessionLogger>();
    private static object _tableLock = new object();
    private static int[] _idSlots = new int[MaxPooledIds + 1];
    private static int _nextId = MaxPooledIds * 3;

    public static SmtpSessionLogger CreateSession(string name, LogLevel level)
    {
        lock (_tableLock)
        {
            // Must run under _tableLock, because AllocateId reads and marks _idSlots without
            // locking.
            int id = AllocateId();
            SmtpSessionLogger logger = new SmtpSessionLogger(id);
            logger.ApplicationName = string.IsNullOrEmpty(name) ? "Server" : name;
            logger.MinLogLevel = level;
            _sessions[id] = logger;
            return logger;
        }
    }

    public static SmtpSessionLogger CreateNamedSession(string name)
    {
        return CreateSession(name, ServerHost.LogSettings.ServerLevel);
    }

    public static SmtpSessionLogger CreateDefaultSession()
    {
        return CreateSession("Server", ServerHost.LogSettings.ServerLevel);
    }

    public static void CloseSession(SmtpSessionLogger session)
    {
        // Saves and closes but keeps the entry registered, so its pooled id stays taken until it
        // is removed or disposed.
        CloseSessionById(session.Index);
    }

    public static void CloseSessionById(int id)
    {
        lock (_tableLock)
        {
            if (_sessions.ContainsKey(id) == false)
            {
                return;
            }

            SmtpSessionLogger logger = _sessions[id];
            // A session is saved when logging is enabled for it or when it was marked changed.
            if (logger.MinLogLevel != LogLevel.NONE || logger.IsChanged == true)
            {
                SaveSession(logger);
            }
            logger.Close();
        }
    }

    public static void DisposeSession(SmtpSessionLogger session)
    {
        DisposeSessionById(session.Index);
    }

    /// <summary>
    /// Closes without saving, then frees the id.
    /// </summary>
    public static void DisposeSessionById(int id)
    {
        lock (_tableLock)
        {
            if (_sessions.ContainsKey(id) == false)
            {
                return;
            }

            _sessions[id].Close();
            RemoveEntry(id);
        }
    }

    public static void RemoveSession(SmtpSessionLogger session)
    {
        RemoveSessionById(session.Index);
    }

    public static void RemoveSessionById(int id)
    {
        lock (_tableLock)
        {
            if (_sessions.ContainsKey(id) == false)
            {
                return;
            }

            SmtpSessionLogger logger = _sessions[id];
            if (logger.MinLogLevel != LogLevel.NONE || logger.IsChanged == true)
            {
                SaveSession(logger);
            }
            logger.Close();

            RemoveEntry(id);
        }
    }

    private static void RemoveEntry(int id)
    {
        _sessions.Remove(id);

        // Ids of 96 and above have no slot, so they are only dropped from the table.
        if (id < _idSlots.Length)
        {
            _idSlots[id] = 0;
        }

        // Once the table is empty no counter-issued id is live, so numbering can restart at 96.
        if (_sessions.Count == 0)
        {
            // reclaim simple counter 
            _nextId = MaxPooledIds * 3;
        }
    }

    /// <summary>
    /// Uses the caller's id as given and does not mark it in _idSlots.
    /// </summary>
    public static SmtpSessionLogger GetOrCreateSession(int id)
    {
        lock (_tableLock)
        {
            if (_sessions.ContainsKey(id) == true)
            {
                return _sessions[id];
            }

            SmtpSessionLogger logger = new SmtpSessionLogger(id);
            _sessions[id] = logger;

            return logger;
        }
    }

    private static int AllocateId()
    {
        // Takes the lowest free slot, e.g. with 1 and 2 in use it returns 3. When all 32 are taken
        // it returns 96, 97 and so on.
        for (int i = 1; i < _idSlots.Length; i++)
        {
            if (_idSlots[i] == 0)
            {
                _idSlots[i] = 1;
                return i;
            }
        }

        return _nextId++;
    }

    private static void SaveSession(SmtpSessionLogger session)
    {
        try
        {
            byte[] buffer = session.Result;
            if (buffer == null || buffer.Length == 0)
            {
                return;
            }

            // One file per name per local day, named as the name, a dot, then yyyyMMdd and .txt.
            // An empty name falls back to "Server".
            if (Directory.Exists(AppPaths.LogFolder) == false)
            {
                Directory.CreateDirectory(AppPaths.LogFolder);
            }

            DateTime date = DateTime.Now;
            string filename = Path.Combine(AppPaths.LogFolder, String.Format("{0}.{1:0000}{2:00}{3:00}.txt", string.IsNullOrEmpty(session.ApplicationName) ? "Server" : session.ApplicationName, date.Year, date.Month, date.Day));

            var now = DateTime.Now;
            StringBuilder builder = new StringBuilder();
            builder.Append(String.Format("\r\n#Log for id={0} updated\r\n", session.Index));
            builder.Append(String.Format("#Date: {0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}.{6:000}\r\n\r\n", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond));
            builder.Append(new string('=', 76));
            builder.Append("\r\n");

            byte[] bytes = Encoding.UTF8.GetBytes(builder.ToString());
            using (FileStream stream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write))
            {
                // OpenOrCreate starts writing at position 0, so without this seek an existing
                // day's log would be overwritten.
                stream.Seek(0, System.IO.SeekOrigin.End);
                stream.Write(buffer, 0, buffer.Length);
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
            }
        }
        catch { }
    }
}
