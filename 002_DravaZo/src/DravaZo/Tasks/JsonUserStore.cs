/*
 * Keeps user configurations in memory, sorted and keyed by user name without regard to case, and
 * mirrors them to a JSON file. LoadFromFile builds a store from the file. After that, every
 * AddOrUpdate or Remove rewrites the whole file under the same lock that guards reads, so after a
 * successful write the file matches memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravaZo.User;
using Newtonsoft.Json;

internal class JsonUserStore
{
    readonly object _syncRoot = new object();
    private SortedDictionary<string, UserConfig> _userDict =
        new SortedDictionary<string, UserConfig>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Empty makes SaveFile do nothing. It stays empty while LoadFromFile replays the entries, so
    /// loading does not rewrite the file once per item.
    /// </summary>
    private string _userFile = string.Empty;

    public static JsonUserStore LoadFromFile(string file)
    {
        if (!File.Exists(file))
        {
            // A missing file gives an empty store bound to that path, and the first change creates
            // the file.
            return new JsonUserStore { _userFile = file };
        }

        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
        {
            var buffer = new byte[fs.Length];
            fs.Read(buffer, 0, buffer.Length);
            fs.Close();
            var content = System.Text.Encoding.UTF8.GetString(buffer);
            // A file holding JSON null yields an empty array instead of failing the loop.
            var list = JsonConvert.DeserializeObject<UserConfig[]>(content) ?? new UserConfig[0];
            var store = new JsonUserStore();
            foreach (var item in list)
            {
                // Entries whose names differ only by case collapse into one entry, and the later
                // one wins.
                store.AddOrUpdate(item);
            }

            store._userFile = file;
            return store;
        }
    }

    private JsonUserStore()
    {
    }

    private void SaveFile()
    {
        if (string.IsNullOrEmpty(_userFile))
        {
            return;
        }

        var list = _userDict.Values.ToArray();
        try
        {
            var path = _userFile;
            var content = JsonConvert.SerializeObject(list, Formatting.Indented);
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(content);
                fs.Write(bytes, 0, bytes.Length);
                fs.Close();
            }
        }
        catch (Exception ex)
        {
            // Write errors are reported and swallowed, so the in-memory change remains even though
            // the file was not updated.
            ColorConsole.WriteError(ex.ToString());
        }
    }

    public void AddOrUpdate(UserConfig item)
    {
        lock (_syncRoot)
        {
            _userDict[item.User] = item;
            SaveFile();
        }
    }

    public void Remove(string user)
    {
        lock (_syncRoot)
        {
            _userDict.Remove(user);
            SaveFile();
        }
    }

    public UserConfig Find(string user)
    {
        lock (_syncRoot)
        {
            return _userDict.ContainsKey(user) ? _userDict[user] : null;
        }
    }

    public UserConfig[] GetAll()
    {
        lock (_syncRoot)
        {
            return _userDict.Values.ToArray();
        }
    }

    /// <summary>
    /// Skips the first start entries in sorted order, then returns at most end entries, so end acts
    /// as a count: start 2 and end 3 give the entries at positions 2, 3 and 4.
    /// </summary>
    public UserConfig[] GetPage(int start, int end)
    {
        lock (_syncRoot)
        {
            var result = new List<UserConfig>();
            var index = 0;
            var found = 0;
            foreach (var item in _userDict)
            {
                if (index++ < start)
                {
                    continue;
                }

                if (found >= end)
                {
                    break;
                }

                result.Add(item.Value);
                found++;
            }

            return result.ToArray();
        }
    }
}
