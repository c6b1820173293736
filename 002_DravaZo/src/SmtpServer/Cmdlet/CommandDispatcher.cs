using System;
using DravaZo.Cmdlet;

class CommandDispatcher
{
    private readonly CommandChannel _connection;

    public CommandDispatcher(CommandChannel connection)
    {
        _connection = connection;
    }

    public void Run()
    {
        try
        {
            if (!_connection.Handshake())
            {
                return;
            }
            while (true)
            {
                CommandRequest command = _connection.ReadRequest();
                switch (command.Command)
                {
                    case CommandType.Ping:
                        RunPing(command);
                        break;
                    case CommandType.GetReceiveConnectorList:
                    case CommandType.GetReceiveConnector:
                    case CommandType.CreateReceiveConnector:
                    case CommandType.SetReceiveConnector:
                    case CommandType.DeleteReceiveConnector:
                    case CommandType.StartReceiveConnector:
                    case CommandType.StopReceiveConnector:
                    case CommandType.GetReceiveConnectorStatistic:
                    case CommandType.GetReceiveConnectorConnections:
                    case CommandType.ResetReceiveConnectorStatistic:
                    case CommandType.AbortReceiveConnectorConnection:
                    case CommandType.AbortReceiveConnectorAllConnections:
                    case CommandType.GetReceiveConnectorIPMessageRate:
                    case CommandType.GetReceiveConnectorUserMessageRate:
                    case CommandType.GetReceiveConnectorConversation:
                        RunReceiveConnector(command);
                        break;
                    case CommandType.GetAcceptedDomainList:
                    case CommandType.GetAcceptedDomain:
                    case CommandType.CreateAcceptedDomain:
                    case CommandType.SetAcceptedDomain:
                    case CommandType.DeleteAcceptedDomain:
                    case CommandType.GetDefaultDropFolder:
                        RunAcceptedDomain(command);
                        break;
                    case CommandType.GetDkimDomainList:
                    case CommandType.GetDkimDomain:
                    case CommandType.CreateDkimDomain:
                    case CommandType.SetDkimDomain:
                    case CommandType.DeleteDkimDomain:
                        RunDkim(command);
                        break;
                    case CommandType.GetPickupFolderList:
                    case CommandType.GetPickupFolder:
                    case CommandType.CreatePickupFolder:
                    case CommandType.SetPickupFolder:
                    case CommandType.DeletePickupFolder:
                        RunPickupFolder(command);
                        break;
                    case CommandType.GetSendConnectorList:
                    case CommandType.GetSendConnector:
                    case CommandType.CreateSendConnector:
                    case CommandType.SetSendConnector:
                    case CommandType.DeleteSendConnector:
                    case CommandType.ResumeSendConnector:
                    case CommandType.PauseSendConnector:
                    case CommandType.GetSendConnectorStatistic:
                    case CommandType.ResetSendConnectorStatistic:
                    case CommandType.GetSendConnectorServerConnections:
                    case CommandType.GetSendConnectorDomainConnections:
                    case CommandType.GetSendConnectorServerConnectionRate:
                    case CommandType.GetSendConnectorDomainConnectionRate:
                    case CommandType.GetSendConnectorServerMessageRate:
                    case CommandType.GetSendConnectorDomainMessageRate:
                    case CommandType.GetSendConnectorConversation:
                        RunSendConnector(command);
                        break;
                    case CommandType.GetUserCount:
                    case CommandType.GetUserList:
                    case CommandType.CreateUser:
                    case CommandType.GetUser:
                    case CommandType.SetUser:
                    case CommandType.DeleteUser:
                    case CommandType.ChangeUserPassword:
                        RunUser(command);
                        break;
                    case CommandType.GetRoutingRuleList:
                    case CommandType.CreateRoutingRule:
                    case CommandType.GetRoutingRule:
                    case CommandType.SetRoutingRule:
                    case CommandType.DeleteRoutingRule:
                        RunRoutingRule(command);
                        break;
                    case CommandType.GetJournalConfig:
                    case CommandType.SetJournalConfig:
                    case CommandType.GetJournalCount:
                    case CommandType.GetJournalList:
                        RunJournal(command);
                        break;
                    case CommandType.GetQueueStatusCount:
                    case CommandType.GetQueueStatusList:
                    case CommandType.GetQueueItemCount:
                    case CommandType.GetQueueItemList:
                    case CommandType.AbortMessage:
                    case CommandType.ClearQueue:
                        RunQueueViewer(command);
                        break;
                    default:
                        throw new Exception("Invalid command!");
                }
            }
        }
        catch
        {
        }
    }

    private void RunPing(CommandRequest request)
    {
        _connection.WriteResponse(
            new CommandResponse
            {
                Command = request.Command,
                ResponseBody = string.Empty
            });
    }

    private void RunQueueViewer(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetQueueStatusCount:
                response = QueueViewerCommands.GetQueueCount(request);
                break;
            case CommandType.GetQueueStatusList:
                response = QueueViewerCommands.GetQueueList(request);
                break;
            case CommandType.GetQueueItemCount:
                response = QueueViewerCommands.GetItemCount(request);
                break;
            case CommandType.GetQueueItemList:
                response = QueueViewerCommands.GetItemList(request);
                break;
            case CommandType.AbortMessage:
                response = QueueViewerCommands.AbortMessages(request);
                break;
            case CommandType.ClearQueue:
                response = QueueViewerCommands.ClearQueue(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for QueueViewer!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }

    private void RunJournal(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetJournalConfig:
                response = JournalCommands.GetJournalConfig(request);
                break;
            case CommandType.SetJournalConfig:
                response = JournalCommands.SetJournalConfig(request);
                break;
            case CommandType.GetJournalCount:
                response = JournalCommands.GetJournalCount(request);
                break;
            case CommandType.GetJournalList:
                response = JournalCommands.GetJournalList(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for journal!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }

    private void RunRoutingRule(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetRoutingRuleList:
                response = RoutingRuleCommands.GetRoutingRules(request);
                break;
            case CommandType.GetRoutingRule:
                response = RoutingRuleCommands.GetRoutingRule(request);
                break;
            case CommandType.CreateRoutingRule:
                response = RoutingRuleCommands.CreateRoutingRule(request);
                break;
            case CommandType.SetRoutingRule:
                response = RoutingRuleCommands.SetRoutingRule(request);
                break;
            case CommandType.DeleteRoutingRule:
                response = RoutingRuleCommands.DeleteRoutingRule(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for Routing rule!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }

    private void RunUser(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetUserCount:
                response = UserCommands.GetUserCount(request);
                break;
            case CommandType.GetUserList:
                response = UserCommands.GetUserList(request);
                break;
            case CommandType.GetUser:
                response = UserCommands.GetUser(request);
                break;
            case CommandType.CreateUser:
                response = UserCommands.CreateUser(request);
                break;
            case CommandType.SetUser:
                response = UserCommands.UpdateUser(request);
                break;
            case CommandType.DeleteUser:
                response = UserCommands.DeleteUser(request);
                break;
            case CommandType.ChangeUserPassword:
                response = UserCommands.ChangeUserPassword(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for User!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }

    private void RunSendConnector(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetSendConnectorList:
                response = SendConnectorCommands.GetSendConnectors(request);
                break;
            case CommandType.GetSendConnector:
                response = SendConnectorCommands.GetSendConnector(request);
                break;
            case CommandType.CreateSendConnector:
                response = SendConnectorCommands.CreateSendConnector(request);
                break;
            case CommandType.SetSendConnector:
                response = SendConnectorCommands.UpdateSendConnector(request);
                break;
            case CommandType.DeleteSendConnector:
                response = SendConnectorCommands.DeleteSendConnector(request);
                break;
            case CommandType.ResumeSendConnector:
                response = SendConnectorCommands.ResumeSendConnector(request);
                break;
            case CommandType.PauseSendConnector:
                response = SendConnectorCommands.PauseSendConnector(request);
                break;
            case CommandType.GetSendConnectorStatistic:
                response = SendConnectorCommands.GetSendConnectorStatistic(request);
                break;
            case CommandType.ResetSendConnectorStatistic:
                response = SendConnectorCommands.ResetSendConnectorStatistic(request);
                break;
            case CommandType.GetSendConnectorServerConnections:
                response = SendConnectorCommands.GetSendConnectorServerConnections(request);
                break;
            case CommandType.GetSendConnectorDomainConnections:
                response = SendConnectorCommands.GetSendConnectorDomainConnections(request);
                break;
            case CommandType.GetSendConnectorServerConnectionRate:
                response = SendConnectorCommands.GetSendConnectorServerConnectionRate(request);
                break;
            case CommandType.GetSendConnectorDomainConnectionRate:
                response = SendConnectorCommands.GetSendConnectorDomainConnectionRate(request);
                break;
            case CommandType.GetSendConnectorServerMessageRate:
                response = SendConnectorCommands.GetSendConnectorServerMessageRate(request);
                break;
            case CommandType.GetSendConnectorDomainMessageRate:
                response = SendConnectorCommands.GetSendConnectorDomainMessageRate(request);
                break;
            case CommandType.GetSendConnectorConversation:
                response = SendConnectorCommands.GetSendConnectorConversation(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for Send Connector!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }

    private void RunReceiveConnector(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetReceiveConnectorList:
                response = ReceiveConnectorCommands.GetReceiveConnectors(request);
                break;
            case CommandType.GetReceiveConnector:
                response = ReceiveConnectorCommands.GetReceiveConnector(request);
                break;
            case CommandType.CreateReceiveConnector:
                response = ReceiveConnectorCommands.CreateReceiveConnector(request);
                break;
            case CommandType.SetReceiveConnector:
                response = ReceiveConnectorCommands.SetReceiveConnector(request);
                break;
            case CommandType.DeleteReceiveConnector:
                response = ReceiveConnectorCommands.DeleteReceiveConnector(request);
                break;
            case CommandType.StartReceiveConnector:
                response = ReceiveConnectorCommands.StartReceiveConnector(request);
                break;
            case CommandType.StopReceiveConnector:
                response = ReceiveConnectorCommands.StopReceiveConnector(request);
                break;
            case CommandType.GetReceiveConnectorStatistic:
                response = ReceiveConnectorCommands.GetReceiveConnectorStatistic(request);
                break;
            case CommandType.GetReceiveConnectorConnections:
                response = ReceiveConnectorCommands.GetReceiveConnectorConnections(request);
                break;
            case CommandType.ResetReceiveConnectorStatistic:
                response = ReceiveConnectorCommands.ResetReceiveConnectorStatistic(request);
                break;
            case CommandType.AbortReceiveConnectorConnection:
                response = ReceiveConnectorCommands.AbortReceiveConnectorConnection(request);
                break;
            case CommandType.AbortReceiveConnectorAllConnections:
                response = ReceiveConnectorCommands.AbortReceiveConnectorAllConnections(request);
                break;
            case CommandType.GetReceiveConnectorIPMessageRate:
                response = ReceiveConnectorCommands.GetReceiveConnectorIPMessageRate(request);
                break;
            case CommandType.GetReceiveConnectorUserMessageRate:
                response = ReceiveConnectorCommands.GetReceiveConnectorUserMessageRate(request);
                break;
            case CommandType.GetReceiveConnectorConversation:
                response = ReceiveConnectorCommands.GetReceiveConnectorConversation(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for Receive Connector!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }

    private void RunAcceptedDomain(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetAcceptedDomainList:
                response = AcceptedDomainCommands.ListAcceptedDomains(request);
                break;
            case CommandType.GetAcceptedDomain:
                response = AcceptedDomainCommands.GetAcceptedDomain(request);
                break;
            case CommandType.CreateAcceptedDomain:
                response = AcceptedDomainCommands.CreateAcceptedDomain(request);
                break;
            case CommandType.SetAcceptedDomain:
                response = AcceptedDomainCommands.SetAcceptedDomain(request);
                break;
            case CommandType.DeleteAcceptedDomain:
                response = AcceptedDomainCommands.DeleteAcceptedDomain(request);
                break;
            case CommandType.GetDefaultDropFolder:
                response = AcceptedDomainCommands.GetDefaultDropFolder(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for Accepted Domain!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }

    private void RunDkim(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetDkimDomainList:
                response = DkimCommands.ListDkimDomains(request);
                break;
            case CommandType.GetDkimDomain:
                response = DkimCommands.GetDkimDomain(request);
                break;
            case CommandType.CreateDkimDomain:
                response = DkimCommands.CreateDkimDomain(request);
                break;
            case CommandType.SetDkimDomain:
                response = DkimCommands.SetDkimDomain(request);
                break;
            case CommandType.DeleteDkimDomain:
                response = DkimCommands.DeleteDkimDomain(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for Dkim!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }

    private void RunPickupFolder(CommandRequest request)
    {
        CommandResponse response;
        switch (request.Command)
        {
            case CommandType.GetPickupFolderList:
                response = PickupFolderCommands.GetPickupFolders(request);
                break;
            case CommandType.GetPickupFolder:
                response = PickupFolderCommands.GetPickupFolder(request);
                break;
            case CommandType.CreatePickupFolder:
                response = PickupFolderCommands.CreatePickupFolder(request);
                break;
            case CommandType.SetPickupFolder:
                response = PickupFolderCommands.SetPickupFolder(request);
                break;
            case CommandType.DeletePickupFolder:
                response = PickupFolderCommands.DeletePickupFolder(request);
                break;
            default:
                response = new CommandResponse
                {
                    Command = request.Command,
                    Success = false,
                    ResponseBody = "Invalid command for Pickup!"
                };
                break;
        }
        _connection.WriteResponse(response);
    }
}
