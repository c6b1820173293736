/*
 * Keeps the routing rules in memory behind one lazily created instance and writes the whole list
 * back to a JSON file after each change. The public static methods take the shared lock and then
 * call the matching private instance method. Start must run first to load the file; otherwise the
 * list begins empty. Rule Ids are matched ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using DravaZo;
using DravaZo.Routing;

using Newtonsoft.Json;


class RoutingRuleStore
{
    /// <summary>
    /// This lock guards both creation of the instance and every read or write of _rules.
    /// </summary>
    private static readonly object _lockObj = new object();
    private static RoutingRuleStore _instance = null;

    /// <summary>
    /// The public methods hold _lockObj when they read Instance, and this getter may take the same
    /// lock again. Monitor locks are reentrant, so this does not deadlock.
    /// </summary>
    private static RoutingRuleStore Instance
    {
        get
        {
            // -------- 双重检查锁模式 --------
            if (_instance == null)
            {
                lock (_lockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new RoutingRuleStore();
                    }
                }
            }

            return _instance;
        }
    }


    public static void Start()
    {
        try
        {
            // LoadRules already logs its own failures. This catch also logs exceptions from
            // creating the instance or from Initialize's own logging.
            Instance.Initialize();
        }
        catch (Exception ex)
        {
            ThreadLogManager.CurrentSession.LogError(ex);
        }
    }


    /// <summary>
    /// Throws when no rule has the Id.
    /// </summary>
    public static RoutingRule GetRule(string id)
    {
        lock (_lockObj)
        {
            return Instance.FindRule(id);
        }
    }


    public static void UpdateRule(RoutingRule rule)
    {
        lock (_lockObj)
        {
            Instance.ReplaceRule(rule);
        }
    }


    public static void AddRule(RoutingRule rule)
    {
        lock (_lockObj)
        {
            Instance.InsertRule(rule);
        }
    }


    public static void RemoveRule(string id)
    {
        lock (_lockObj)
        {
            Instance.DeleteRule(id);
        }
    }


    public static RoutingRule[] GetAllRules()
    {
        lock (_lockObj)
        {
            return Instance.ListRules();
        }
    }


    private List<RoutingRule> _rules = new List<RoutingRule>();

    /// <summary>
    /// Returns a new array, so callers can enumerate it after the lock is released.
    /// </summary>
    private RoutingRule[] ListRules()
    {
        return _rules.ToArray();
    }


    private void InsertRule(RoutingRule rule)
    {
        // Both checks run before the list changes, so a rejected rule leaves both the list and the
        // file untouched.
        if (string.IsNullOrEmpty(rule.Id))
        {
            throw new Exception("No rule Id specified!");
        }

        if (IndexOf(rule.Id) != -1)
        {
            throw new Exception("Duplicated rule Id exists!");
        }

        // New rules go at the end, so the list is no longer in the Name order that LoadRules set.
        _rules.Add(rule);
        SaveRules();
    }


    private void ReplaceRule(RoutingRule rule)
    {
        int index = IndexOf(rule.Id);
        if (index == -1)
        {
            throw new Exception("Rule Id not found!");
        }

        // The replacement keeps the old rule's position in the list.
        _rules[index] = rule;
        SaveRules();
    }


    private void DeleteRule(string id)
    {
        int index = IndexOf(id);
        // Removing an unknown Id does nothing and does not rewrite the file.
        if (index != -1)
        {
            _rules.RemoveAt(index);
            SaveRules();
        }
    }


    private RoutingRule FindRule(string id)
    {
        int index = IndexOf(id);
        if (index == -1)
        {
            throw new Exception("Rule Id not found!");
        }

        return _rules[index];
    }


    private int IndexOf(string id)
    {
        for (int i = 0; i < _rules.Count; i++)
        {
            // Ordinal comparison ignoring case, so "R1" and "r1" count as the same rule.
            if (string.Compare(_rules[i].Id, id, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return i;
            }
        }

        return -1;
    }


    private
        void Initialize()
    {
        LoadRules();
        ThreadLogManager.CurrentSession.LogInfo("AcceptedDomainProvider is initialized.");
    }


    private
        void LoadRules()
    {
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;

        try
        {
            logger.LogInfo(string.Format("Checking routing rule configuration file: {0}", AppPaths.RulesFile));

            // When the file is missing, the list stays empty and no error is logged.
            if (!File.Exists(AppPaths.RulesFile))
            {
                logger.LogInfo("File doesn't exist, return");
                return;
            }

            // 打开配置文件并加载
            logger.LogInfo("Read configuration from file ...");
            using (StreamReader reader = File.OpenText(AppPaths.RulesFile))
            {
                // If deserializing returns null, the foreach throws and the catch below logs the
                // exception.
                RoutingRule[] rules = JsonConvert.DeserializeObject<RoutingRule[]>(reader.ReadToEnd());
                reader.Close();

                foreach (RoutingRule rule in rules)
                {
                    _rules.Add(rule);
                }

                // Sorts by Name ignoring case, using the current culture's comparison.
                _rules.Sort((left, right) => string.Compare(left.Name, right.Name, true));
            }
        }
        catch (Exception ex)
        {
            // Rules added before a failure stay in the list.
            logger.LogError(ex);
        }
    }


    private void SaveRules()
    {
        RoutingRule[] rules = _rules.ToArray();

        try
        {
            // Creates the folder if it is missing. FileMode.Create truncates any existing file.
            Directory.CreateDirectory(AppPaths.RoutingConfigFolder);
            using (FileStream stream = new FileStream(AppPaths.RulesFile, FileMode.Create, FileAccess.Write,
                FileShare.None))
            {
                string json = JsonConvert.SerializeObject(rules.ToArray(), Formatting.Indented);
                byte[] data = Encoding.UTF8.GetBytes(json);
                stream.Write(data, 0, data.Length);
                stream.Close();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            // Rethrown so the caller's insert, replace or delete fails. The in-memory list already
            // holds the change by then.
            throw;
        }
    }
}
