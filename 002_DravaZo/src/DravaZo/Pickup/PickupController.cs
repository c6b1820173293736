/*
 * Keeps one watcher per configured pickup folder in a dictionary keyed by path. The folders are
 * loaded from a JSON file at Start and written back after every add, update or removal. A lazily
 * created singleton holds the state, and the public static methods take m_syncObject and pass the
 * call to private instance methods. Paths are resolved against AppPaths.BaseFolder before use, so
 * keys and saved paths are rooted, and relative names given to lookup and removal are resolved the
 * same way. Until Start runs the dictionary is empty and no watchers run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using DravaZo.Pickup;

// 投递管理器
class PickupController {
    private static PickupController Instance {
        get {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test keeps two racing threads from both constructing it. The static
            // methods already hold m_syncObject here, and Monitor allows the same thread to enter
            // it again.
            if (m_instance == null) {
                lock (m_syncObject) {
                    if (m_instance == null) {
                        m_instance = new PickupController();
                    }
                }
            }

            return m_instance;
        }
    }

    // 初始化
    public static void Start() {
        // Failures are logged rather than thrown, so a bad configuration leaves the controller
        // with whatever folders did load.
        try {
            Instance.LoadConfig();
            Instance.StartWatchers();

            ThreadLogManager.CurrentSession.LogInfo("Pickup Controller is initialized.");
        }
        catch (Exception ex) {
            ThreadLogManager.CurrentSession.LogError(ex);
        }
    }

    public static PickupFolder[] GetFolders() {
        lock (m_syncObject) {
            return Instance.GetPickupList();
        }
    }

    public static PickupFolder GetFolder(string name) {
        lock (m_syncObject) {
            return Instance.GetPickup(name);
        }
    }

    public static void AddFolder(PickupFolder pickup) {
        lock (m_syncObject) {
            Instance.CreatePickup(pickup);
        }
    }

    public static void UpdateFolder(PickupFolder pickup) {
        lock (m_syncObject) {
            Instance.UpdatePickup(pickup);
        }
    }

    public static void RemoveFolder(string path) {
        lock (m_syncObject) {
            Instance.DeletePickup(path);
        }
    }

    private void StartWatchers() {
        foreach (KeyValuePair<string, PickupFolderWatcher> item in m_pickupFolders) {
            if (item.Value.PickupFolder.IsEnabled) {
                ThreadLogManager.CurrentSession.LogInfo(string.Format("Start to monitor folder:[{0}] ...", item.Value.PickupFolder.Path));

                item.Value.Start();
            }
        }
    }

    private void CheckFolder(PickupFolder pickupFolder) {
        // Rewrites pickupFolder.Path in place to a rooted path under AppPaths.BaseFolder. This is
        // why keys and the saved file hold full paths: a default "Pickup" entry is saved back as
        // the combined path.
        if(string.IsNullOrEmpty(pickupFolder.Path)) {
            throw new Exception("No pickup path specified!");
        }

        // 相对于根目录
        if(!Path.IsPathRooted(pickupFolder.Path)) {
            pickupFolder.Path = Path.Combine(AppPaths.BaseFolder, pickupFolder.Path);
        }

        if (!Directory.Exists(pickupFolder.Path)) {
            throw new Exception(string.Format("Folder: {0} doesn't exist!", pickupFolder.Path));
        }
    }

    private void CreateDefaultConfig() {
        PickupFolder deliveryFolder = new PickupFolder();
        // Relative, so CheckFolder places it under AppPaths.BaseFolder; the folder must already
        // exist, or loading logs an error and skips it.
        deliveryFolder.Path = "Pickup";

        PickupFolder[] folders = new PickupFolder[] {
            deliveryFolder,
        };

        // FileMode.Create truncates any existing file.
        using (FileStream fs = new FileStream(AppPaths.PickupFoldersFile, FileMode.Create, FileAccess.Write, FileShare.None)) {
            string strConent = JsonConvert.SerializeObject(folders, Formatting.Indented);

            byte[] buffer = Encoding.UTF8.GetBytes(strConent);
            fs.Write(buffer, 0, buffer.Length);
            fs.Close();
        }
    }

    // 加载配置
    private void LoadConfig() {
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
        logger.LogInfo(string.Format("Checking pickup folder configuration folder: {0} ...", AppPaths.PickupConfigFolder));

        if (!Directory.Exists(AppPaths.PickupConfigFolder)) {
            logger.LogInfo("Folder doesn't exist, create it ...");

            Directory.CreateDirectory(AppPaths.PickupConfigFolder);
        }

        logger.LogInfo(string.Format("Checking pickup folder configuration file: {0} ...", AppPaths.PickupFoldersFile));
        if (!File.Exists(AppPaths.PickupFoldersFile)) {
            logger.LogInfo("File doesn't exist, create a default pick config.");

            CreateDefaultConfig();
        }

        // Only logs a warning; loading continues.
        if(DravaZo.License.IsExpired) {
            logger.LogWarning("Current version has been expired, please update to new version!");
        }

        try {
            logger.LogInfo("Read configuration ...");

            using (StreamReader sr = File.OpenText(AppPaths.PickupFoldersFile)) {
                PickupFolder[] pickupFolders = JsonConvert.DeserializeObject<PickupFolder[]>(sr.ReadToEnd());
                sr.Close();

                logger.LogInfo(string.Format("Total {0} pickup folder loaded.", pickupFolders.Length));

                // Each entry is validated and registered on its own. A bad path, or a duplicate
                // key that makes Dictionary.Add throw, is logged and skipped, and the first entry
                // for that path stays.
                foreach (PickupFolder pickupFolder in pickupFolders) {
                    logger.LogDebug(JsonConvert.SerializeObject(pickupFolder, Formatting.Indented));

                    try {
                        CheckFolder(pickupFolder);

                        // 处理器处理文件
                        PickupFolderWatcher msgFolder = new PickupFolderWatcher(pickupFolder);
                        // Keyed by the rooted path CheckFolder produced; the comparer ignores
                        // case.
                        m_pickupFolders.Add(msgFolder.PickupFolder.Path, msgFolder);
                    }
                    catch (Exception ex) {
                        logger.LogError(ex);
                    }
                }
            }
        }
        catch (Exception ex) {
            logger.LogError(ex);
        }
    }

    // 停止监控
    private void DeletePickup(string folder) {
        // Same resolution as CheckFolder, so relative names match stored keys; an unknown folder
        // is ignored and nothing is saved.
        folder = Path.IsPathRooted(folder) ? folder : Path.Combine(AppPaths.BaseFolder, folder);
        if(m_pickupFolders.ContainsKey(folder)) {
            m_pickupFolders[folder].Stop();

            m_pickupFolders.Remove(folder);

            SaveConfig();
        }
    }

    // 获取投递任务
    private PickupFolder GetPickup(string name) {
        // Unknown names throw rather than return null.
        name = Path.IsPathRooted(name) ? name : Path.Combine(AppPaths.BaseFolder, name);
        if(m_pickupFolders.ContainsKey(name)) {
            return m_pickupFolders[name].PickupFolder;
        }
        else {
            throw new Exception(string.Format("Pickup:{0} does not exist!", name));
        }
    }

    // 重建
    private void RebuildPickup(PickupFolder pickupFolder) {
        string fullPath = pickupFolder.Path;
        if(!Path.IsPathRooted(fullPath)) {
            fullPath = Path.Combine(AppPaths.BaseFolder, pickupFolder.Path);
        }

        if(!Directory.Exists(fullPath)) {
            Directory.CreateDirectory(fullPath);
        }

        // The new watcher replaces any existing one under the same key, and the old one is stopped
        // before the new one is started.
        PickupFolderWatcher newPickupDir = new PickupFolderWatcher(pickupFolder);
        if (m_pickupFolders.ContainsKey(pickupFolder.Path)) {
            m_pickupFolders[pickupFolder.Path].Stop();
        }

        m_pickupFolders[pickupFolder.Path] = newPickupDir;

        // Disabled folders are registered but not watched.
        if (newPickupDir.PickupFolder.IsEnabled) {
            newPickupDir.Start();
        }
    }

    private void CreatePickup(PickupFolder pickup) {
        CheckFolder(pickup);
        // The duplicate check runs after CheckFolder, so the rooted path is compared with the
        // rooted keys.
        if (m_pickupFolders.ContainsKey(pickup.Path)) {
            throw new Exception(string.Format("Pickup folder:{0} has been existed!", pickup.Path));
        }

        RebuildPickup(pickup);

        SaveConfig();
    }

    private void UpdatePickup(PickupFolder pickup) {
        CheckFolder(pickup);
        // Update needs an existing entry; otherwise it throws before anything changes.
        if (!m_pickupFolders.ContainsKey(pickup.Path)) {
            throw new Exception(string.Format("Pickup folder:{0} does not exist!", pickup.Path));
        }

        RebuildPickup(pickup);

        SaveConfig();
    }

    // 获取投递任务列表
    private PickupFolder[] GetPickupList() {
        List<PickupFolder> pickupFolders = new List<PickupFolder>();
        foreach (KeyValuePair<string, PickupFolderWatcher> item in m_pickupFolders) {
            pickupFolders.Add(item.Value.PickupFolder);
        }

        // Case-insensitive sort by path, matching the dictionary comparer.
        pickupFolders.Sort((x, y) => {return string.Compare(x.Path, y.Path, true);});
        return pickupFolders.ToArray();
    }

    // 保存配置
    private void SaveConfig() {
        PickupFolder[] folders = new PickupFolder[m_pickupFolders.Count];
        int nIndex = 0;
        foreach (KeyValuePair<string, PickupFolderWatcher> item in m_pickupFolders) {
            folders[nIndex++] = item.Value.PickupFolder;
        }

        // Rewrites the whole file from the current dictionary. On failure the message is printed
        // and the exception rethrown to the public caller, and the in-memory change has already
        // been applied.
        try {
            using (FileStream fs = new FileStream(AppPaths.PickupFoldersFile, FileMode.Create, FileAccess.Write, FileShare.None)) {
                string strConent = JsonConvert.SerializeObject(folders, Formatting.Indented);

                byte[] buffer = Encoding.UTF8.GetBytes(strConent);
                fs.Write(buffer, 0, buffer.Length);
                fs.Close();
            }
        }
        catch (Exception ex) {
            Console.WriteLine(ex.Message);
            throw;
        }
    }

    // 监控器
    private Dictionary<string, PickupFolderWatcher> m_pickupFolders = new Dictionary<string, PickupFolderWatcher>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards creation of the singleton and every public operation on the dictionary, whose
    /// OrdinalIgnoreCase comparer makes paths that differ only in case a single entry.
    /// </summary>
    private static readonly object m_syncObject = new object();
    private static PickupController m_instance = null;
} // end class
