/*
 * Gives each named command a fixed integer code. The commands are grouped by what they act on:
 * receive and send connectors, accepted domains, pickup and drop folders, DKIM domains and keys,
 * users, routing rules, journal, and queues. Every member has an explicit value, so reordering the
 * members does not change any code.
 */
namespace DravaZo.Cmdlet {
    public enum CommandType {
        /// <summary>
        /// Invalid is zero, the default for any unset CommandType field, so an uninitialized or
        /// zero code reads as Invalid.
        /// </summary>
        Invalid = 0,

        Ping = 1,

        GetReceiveConnectorList = 2,

        GetReceiveConnector = 3,

        CreateReceiveConnector = 4,

        SetReceiveConnector = 5,

        DeleteReceiveConnector = 6,

        StartReceiveConnector = 7,

        StopReceiveConnector = 8,

        GetReceiveConnectorStatistic = 9,

        GetReceiveConnectorConnections = 10,

        ResetReceiveConnectorStatistic = 11,

        AbortReceiveConnectorConnection = 12,

        AbortReceiveConnectorAllConnections = 13,

        GetReceiveConnectorIPMessageRate = 14,

        GetReceiveConnectorUserMessageRate = 15,

        GetReceiveConnectorConversation = 16,

        GetAcceptedDomainList = 17,

        GetAcceptedDomain = 18,

        CreateAcceptedDomain = 19,

        SetAcceptedDomain = 20,

        DeleteAcceptedDomain = 21,

        GetDefaultDropFolder = 22,

        GetPickupFolderList = 23,

        GetPickupFolder = 24,

        CreatePickupFolder = 25,

        SetPickupFolder = 26,

        DeletePickupFolder = 27,

        GetDkimDomainList = 28,

        GetDkimDomain = 29,

        CreateDkimDomain = 30,

        SetDkimDomain = 31,

        DeleteDkimDomain = 32,

        UpdateDkimKey = 33,

        GetSendConnectorList = 34,

        GetSendConnector = 35,

        CreateSendConnector = 36,

        SetSendConnector = 37,

        DeleteSendConnector = 38,

        ResumeSendConnector = 39,

        PauseSendConnector = 40,

        GetSendConnectorStatistic = 41,

        ResetSendConnectorStatistic = 42,

        GetSendConnectorServerConnections = 43,

        GetSendConnectorDomainConnections = 44,

        GetSendConnectorServerConnectionRate = 45,

        GetSendConnectorDomainConnectionRate = 46,

        GetSendConnectorServerMessageRate = 47,

        GetSendConnectorDomainMessageRate = 48,

        GetSendConnectorConversation = 49,

        GetUserCount = 50,

        GetUserList = 51,

        CreateUser = 52,

        GetUser = 53,

        SetUser = 54,

        DeleteUser = 55,

        ChangeUserPassword = 56,

        GetRoutingRuleList = 57,

        CreateRoutingRule = 58,

        GetRoutingRule = 59,

        SetRoutingRule = 60,

        DeleteRoutingRule = 61,

        GetJournalConfig = 62,

        SetJournalConfig = 63,

        GetJournalCount = 64,

        GetJournalList = 65,

        GetQueueStatusCount = 66,

        GetQueueStatusList = 67,

        GetQueueItemCount = 68,

        GetQueueItemList = 69,

        AbortMessage = 70,

        /// <summary>
        /// Codes run contiguously from 0 to 71 with no gaps or duplicates. Casting an int outside
        /// that range still yields a CommandType, just one with no named member.
        /// </summary>
        ClearQueue = 71,
    }
}
