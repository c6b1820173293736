/*
 * Computes the folder and file paths from the directory the running application was loaded from,
 * once, when the type is first used. The fields are public, static and writable, so other code
 * reads them directly. Configuration files sit in per-area subfolders of Config. Queue, database,
 * drop, pickup, bad-mail and log folders sit directly under the root.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal class AppPaths
{
    #region ROOT LEVEL

    private static AppPaths app = new AppPaths();

    //root folders
    private static string pathRootFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    public static string BaseFolder = pathRootFolder;
    public static string QueueFolder = Path.Combine(pathRootFolder, "Queue");
    public static string DbFolder = Path.Combine(pathRootFolder, "Db");

    // config root folder
    public static string ConfigFolder = Path.Combine(pathRootFolder, "Config");
    // INBOUND CONFIG
    public static string InboundConfigFolder = Path.Combine(pathRootFolder, "Config", "Inbound");
    /// <summary>
    /// Each file path repeats its folder's segments instead of building on the folder field, so
    /// renaming a folder means editing both fields.
    /// </summary>
    public static string ReceiveConnectorsFile = Path.Combine(pathRootFolder, "Config", "Inbound", "ReceiveConnectors.json");
    // DOMAIN
    public static string DomainConfigFolder = Path.Combine(pathRootFolder, "Config", "Domain");
    // DKIM
    public static string DkimConfigFolder = Path.Combine(pathRootFolder, "Config", "Dkim");
    // PICKUP
    public static string PickupConfigFolder = Path.Combine(pathRootFolder, "Config", "Pickup");
    public static string PickupFoldersFile = Path.Combine(pathRootFolder, "Config", "Pickup", "PickupFolders.json");
    // OUTBOUND
    public static string OutboundConfigFolder = Path.Combine(pathRootFolder, "Config", "Outbound");
    public static string SendConnectorsFile = Path.Combine(pathRootFolder, "Config", "Outbound", "SendConnectors.json");
    public static string DropConnectorsFile = Path.Combine(pathRootFolder, "Config", "Outbound", "DropConnectors.json");
    // ROUTING
    public static string RoutingConfigFolder = Path.Combine(pathRootFolder, "Config", "Routing");
    public static string RulesFile = Path.Combine(pathRootFolder, "Config", "Routing", "Rules.json");

    public static string DropFolder = Path.Combine(pathRootFolder, "Drop");
    public static string PickupFolder = Path.Combine(pathRootFolder, "Pickup");
    public static string BadFolder = Path.Combine(pathRootFolder, "Bad");
    public static string LogFolder = Path.Combine(pathRootFolder, "Log");



    #endregion

}
