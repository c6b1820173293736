using System;
using System.Collections.Generic;

internal class AppPaths
{
    #region ROOT LEVEL

    private static AppPaths app = new AppPaths();

    //root folders
    private static string pathThisFile = System.Reflection.Assembly.GetAssembly(app.GetType()).Location;
    private static string pathRootFolder = pathThisFile.Substring(0, pathThisFile.LastIndexOf('\\'));
    public static string BaseFolder = pathRootFolder;
    public static string QueueFolder = string.Format(@"{0}\Queue", pathRootFolder);
    public static string DbFolder = string.Format(@"{0}\Db", pathRootFolder);

    // config root folder
    public static string ConfigFolder = string.Format(@"{0}\Config", pathRootFolder);
    // INBOUND CONFIG
    public static string InboundConfigFolder = string.Format(@"{0}\Config\Inbound", pathRootFolder);
    public static string ReceiveConnectorsFile = string.Format(@"{0}\Config\Inbound\ReceiveConnectors.json", pathRootFolder);
    // DOMAIN
    public static string DomainConfigFolder = string.Format(@"{0}\Config\Domain", pathRootFolder);
    // DKIM
    public static string DkimConfigFolder = string.Format(@"{0}\Config\Dkim", pathRootFolder);
    // PICKUP
    public static string PickupConfigFolder = string.Format(@"{0}\Config\Pickup", pathRootFolder);
    public static string PickupFoldersFile = string.Format(@"{0}\Config\Pickup\PickupFolders.json", pathRootFolder);
    // OUTBOUND
    public static string OutboundConfigFolder = string.Format(@"{0}\Config\Outbound", pathRootFolder);
    public static string SendConnectorsFile = string.Format(@"{0}\Config\Outbound\SendConnectors.json", pathRootFolder);
    public static string DropConnectorsFile = string.Format(@"{0}\Config\Outbound\DropConnectors.json", pathRootFolder);
    // ROUTING
    public static string RoutingConfigFolder = string.Format(@"{0}\Config\Routing", pathRootFolder);
    public static string RulesFile = string.Format(@"{0}\Config\Routing\Rules.json", pathRootFolder);

    public static string DropFolder = string.Format(@"{0}\Drop", pathRootFolder);
    public static string PickupFolder = string.Format(@"{0}\Pickup", pathRootFolder);
    public static string BadFolder = string.Format(@"{0}\Bad", pathRootFolder);
    public static string LogFolder = string.Format(@"{0}\Log", pathRootFolder);



    #endregion

}
