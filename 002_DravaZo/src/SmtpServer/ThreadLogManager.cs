/*
 * Keeps one SmtpSessionLogger per managed thread, keyed by the thread's ManagedThreadId, and
 * creates it on first lookup through GetSession. StartSession and the properties hand back that
 * same per-thread object, so a start call renames it and resets its level rather than replacing
 * it. The Close, Dispose and Remove families each come in thread, object and id forms that all end
 * in the id overload, inside one shared lock. Saving appends the logger's buffer and a stamped
 * footer to a per-name, per-day text file under AppPaths.LogFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal class ThreadLogManager
{
    #region Fields

    /// <summary>
    /// Keys are thread ids, or whatever Index a logger passed in carries, so two loggers built with
    /// the same id share one entry.
    /// </summary>
    private static Dictionary<int, SmtpSessionLogger> _sessions = new Dictionary<int, SmtpSessionLogger>();
    private static object _tableLock = new object();
    public static readonly string DefaultSessionName = "Server";
    public static bool LoggingEnabled = true;

    #endregion

    /// <summary>
    /// Every read creates a logger for the calling thread if none is stored yet, so this never
    /// returns null.
    /// </summary>
    public static SmtpSessionLogger CurrentSession
    {
        get
        {
            return GetSession(System.Threading.Thread.CurrentThread.ManagedThreadId);
        }
    }

    public static SmtpSessionLogger StartSession(string name, DravaZo.Log.LogLevel level)
    {
        // A repeat start on the same thread returns the existing logger with name and level
        // overwritten; buffered output is kept.
        SmtpSessionLogger logger = GetSession(System.Threading.Thread.CurrentThread.ManagedThreadId);
        // A null or empty name falls back to DefaultSessionName, which is also the file name
        // prefix used when saving.
        logger.ApplicationName = string.IsNullOrEmpty(name) ? DefaultSessionName : name;
        logger.MinLogLevel = level;
        return logger;
    }

    public static SmtpSessionLogger StartNamedSession(string name)
    {
        return StartSession(name, ServerHost.LogSettings.ServerLevel);
    }

    public static SmtpSessionLogger StartDefaultSession()
    {
        return StartSession(DefaultSessionName, ServerHost.LogSettings.ServerLevel);
    }

    public static void CloseThreadSession()
    {
        CloseSessionById(System.Threading.Thread.CurrentThread.ManagedThreadId);
    }

    public static void CloseSessionObject(SmtpSessionLogger session)
    {
        CloseSessionById(session.Index);
    }

    public static void CloseSessionById(int id)
    {
        // The lock covers the check, the save and the close together, so a concurrent Remove
        // cannot drop the entry midway.
        lock (_tableLock)
        {
            if (_sessions.ContainsKey(id) == false)
            {
                return;
            }

            SmtpSessionLogger logger = _sessions[id];
            // The log is written out when the level is anything but NONE or the logger reports
            // IsChanged; otherwise it is only closed.
            if (logger.MinLogLevel != DravaZo.Log.LogLevel.NONE || logger.IsChanged == true)
            {
                SaveSession(logger);
            }
            // The entry stays in the table, so a later GetSession for this id returns this same
            // object that Close was already called on.
            logger.Close();
        }
    }

    public static void DisposeThreadSession()
    {
        DisposeSessionById(System.Threading.Thread.CurrentThread.ManagedThreadId);
    }

    public static void DisposeSessionObject(SmtpSessionLogger session)
    {
        DisposeSessionById(session.Index);
    }

    public static void DisposeSessionById(int id)
    {
        lock (_tableLock)
        {
            if (_sessions.ContainsKey(id) == false)
            {
                return;
            }

            // Closes without saving, so any buffered text is dropped before the entry is removed.
            _sessions[id].Close();
            RemoveEntry(id);
        }
    }

    public static void RemoveThreadSession()
    {
        RemoveSessionById(System.Threading.Thread.CurrentThread.ManagedThreadId);
    }

    public static void RemoveSessionObject(SmtpSessionLogger session)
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
            if (logger.MinLogLevel != DravaZo.Log.LogLevel.NONE || logger.IsChanged == true)
            {
                // Same save rule as CloseSessionById, but the entry is removed afterwards so the
                // next lookup for this thread builds a fresh logger.
                SaveSession(logger);
            }
            logger.Close();

            RemoveEntry(id);
        }
    }

    private static void RemoveEntry(int id)
    {
        // Only the map entry goes; there is no id pool here, because ids come from the threads
        // themselves.
        _sessions.Remove(id);
    }

    #region Static Methods

    public static SmtpSessionLogger GetSession(int id)
    {
        lock (_tableLock)
        {
            if (_sessions.ContainsKey(id) == true)
            {
                return _sessions[id];
            }

            // Created with the requested id only; name and level keep the logger's own defaults
            // until StartSession sets them.
            SmtpSessionLogger logger = new SmtpSessionLogger(id);
            _sessions[id] = logger;

            return logger;
        }
    }

    private static void SaveSession(SmtpSessionLogger session)
    {
        // Any file system failure is swallowed, so a failed save never stops the caller from
        // closing or removing the logger.
        try
        {
            byte[] buffer = session.Result;
            // An empty or null buffer writes nothing, not even the footer or the folder.
            if (buffer == null || buffer.Length == 0)
            {
                return;
            }

            if (Directory.Exists(AppPaths.LogFolder) == false)
            {
                Directory.CreateDirectory(AppPaths.LogFolder);
            }

            DateTime date = DateTime.Now;
            // One file per name per local day, so a logger named "Relay" writes to
            // Relay.YYYYMMDD.txt and all its sessions that day share it.
            string filename = Path.Combine(AppPaths.LogFolder, String.Format("{0}.{1:0000}{2:00}{3:00}.txt", string.IsNullOrEmpty(session.ApplicationName) ? "Server" : session.ApplicationName, date.Year, date.Month, date.Day));

            var now = DateTime.Now;
            StringBuilder builder = new StringBuilder();
            builder.Append(String.Format("\r\n#Log for id={0} updated\r\n", session.Index));
            builder.Append(String.Format("#Date: {0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}.{6:000}\r\n\r\n", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond));
            builder.Append(new string('=', 76));
            builder.Append("\r\n");

            byte[] bytes = Encoding.UTF8.GetBytes(builder.ToString());
            // OpenOrCreate followed by a seek to the end makes each save an append; the buffer
            // goes first and the footer after it.
            using (FileStream stream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Seek(0, System.IO.SeekOrigin.End);
                stream.Write(buffer, 0, buffer.Length);
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
            }
        }
        catch { }
    }

    #endregion
}
