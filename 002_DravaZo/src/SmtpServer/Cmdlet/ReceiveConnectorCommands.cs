/*
 * Translates management commands into calls on the static InboundController for receive
 * connectors. It covers reading configuration, statistics, connections, message rates and dialogs;
 * creating, updating, deleting, starting and stopping connectors; and resetting statistics or
 * dropping connections. Most handlers take the connector id from the first parameter, and
 * AbortReceiveConnectorConnection also needs a remote IP as the second. Start, stop, delete, set
 * and create run inside a per-thread log session that is removed on both the success path and the
 * failure path, while the rest run without logging. Exceptions inside a handler's try become
 * Success=false with the message as the body.
 */
using System;
using DravaZo.Cmdlet;
using DravaZo.Inbound;
using Newtonsoft.Json;

internal class ReceiveConnectorCommands
{
    public static CommandResponse GetReceiveConnectors(CommandRequest req)
    {
        try
        {
            // No parameters are read. The configuration of every connector is serialized as
            // compact JSON.
            string strMessage = JsonConvert.SerializeObject(InboundController.GetAllConfig());

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetReceiveConnector(CommandRequest req)
    {
        try
        {
            // Only Parameters[0] is used; it is passed unchanged as the connector id.
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            string strMessage = JsonConvert.SerializeObject(InboundController.GetConfig(req.Parameters[0]));

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse StartReceiveConnector(CommandRequest req)
    {
        // The session is created before the try, so a failure to create it propagates to the
        // caller. Every return inside the try and catch removes it again.
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("ReceiveConnector.Start command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // Start reports its outcome through the returned status instead of throwing. A status
            // that is not running is turned into an exception, so the caller gets Success=false
            // with status.Status as the message.
            InboundConnectorStatus status = InboundController.Start(req.Parameters[0]);
            if (!status.IsRunning)
            {
                throw new Exception(status.Status);
            }

            // On success, the indented status JSON is both logged at debug level and returned as
            // the body.
            string strResult = JsonConvert.SerializeObject(status, Formatting.Indented);
            smtpLog.LogDebug(strResult);

            smtpLog.LogInfo("ReceiveConnector started.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strResult };
        }
        catch (Exception e)
        {
            smtpLog.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse DeleteReceiveConnector(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("ReceiveConnector.Delete command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            string strConnectorId = req.Parameters[0];
            // The id is logged only after Delete returns, so for a failed delete the log shows
            // only the error message.
            InboundController.Delete(strConnectorId);

            smtpLog.LogInfo(string.Format("ReceiveConnector {0} deleted.", strConnectorId));
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true };
        }
        catch (Exception e)
        {
            smtpLog.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse StopReceiveConnector(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("ReceiveConnector.Stop command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // This mirrors StartReceiveConnector with the test inverted: a stop counts as failed
            // while the returned status still reports IsRunning.
            InboundConnectorStatus status = InboundController.Stop(req.Parameters[0]);
            if (status.IsRunning)
            {
                // status.Status becomes the failure message, so the client sees the controller's
                // own explanation of why the connector is still running.
                throw new Exception(status.Status);
            }

            string strResult = JsonConvert.SerializeObject(status, Formatting.Indented);
            smtpLog.LogDebug(strResult);

            smtpLog.LogInfo("ReceiveConnector stopped.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strResult };
        }
        catch (Exception e)
        {
            smtpLog.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse SetReceiveConnector(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("ReceiveConnector.Set command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector configuration specified!");
            }

            // The posted JSON is parsed, handed to UpdateConfig, and the object UpdateConfig
            // returns is serialized indented, so the reply shows the controller's result rather
            // than the posted text. A parse error skips the controller and lands in the catch.
            string strConfig = JsonConvert.SerializeObject(InboundController.UpdateConfig(JsonConvert.DeserializeObject<InboundConfig>(req.Parameters[0])), Formatting.Indented);
            // The resulting configuration, not the request, is what gets logged at debug level.
            smtpLog.LogDebug(strConfig);
            smtpLog.LogInfo("ReceiveConnector updated.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strConfig };
        }
        catch (Exception e)
        {
            smtpLog.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse CreateReceiveConnector(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("ReceiveConnector.Create command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector configuration specified!");
            }

            // This follows the same path as SetReceiveConnector but goes through CreateConfig, and
            // the body is the configuration CreateConfig returns.
            string strConfig = JsonConvert.SerializeObject(InboundController.CreateConfig(JsonConvert.DeserializeObject<InboundConfig>(req.Parameters[0])), Formatting.Indented);
            smtpLog.LogDebug(strConfig);
            smtpLog.LogInfo("ReceiveConnector created.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strConfig };
        }
        catch (Exception e)
        {
            // Unlike the other handlers in this class, this one logs the whole exception object,
            // while the response still carries only its message.
            smtpLog.LogError(e);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetReceiveConnectorStatistic(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // The statistic is read without a log session and serialized compactly; an unknown id
            // surfaces only as an exception message.
            string strMessage = JsonConvert.SerializeObject(InboundController.GetStatistic(req.Parameters[0]));

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetReceiveConnectorConnections(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // This returns the connector's current connections as compact JSON and does not change
            // them.
            string strMessage = JsonConvert.SerializeObject(InboundController.GetConnections(req.Parameters[0]));

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetReceiveConnectorIPMessageRate(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // Per-IP message rates for one connector are serialized exactly as the controller
            // returns them.
            string strMessage = JsonConvert.SerializeObject(InboundController.GetMessageRates(req.Parameters[0]));

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetReceiveConnectorUserMessageRate(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // Per-user message rates are fetched the same way as GetReceiveConnectorIPMessageRate,
            // from a separate controller call.
            string strMessage = JsonConvert.SerializeObject(InboundController.GetUserRates(req.Parameters[0]));

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse ResetReceiveConnectorStatistic(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // This changes connector state but opens no log session, so a reset leaves no log
            // entry of its own.
            InboundController.ResetStatistic(req.Parameters[0]);

            // The body is set to an empty string rather than left unset, as it is in the logged
            // handlers.
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = string.Empty };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse AbortReceiveConnectorConnection(CommandRequest req)
    {
        try
        {
            // Both values are required; for example, a request carrying only a connector id fails
            // here before the controller is called.
            if (req.Parameters.Length < 2)
            {
                throw new Exception("No receive connector id or remote ip specified!");
            }

            string strConnctorId = req.Parameters[0];
            string strRemoteIp = req.Parameters[1];

            // The IP text is passed as received, without parsing or validation in this handler.
            InboundController.KillAllByIp(strConnctorId, strRemoteIp);

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = string.Empty };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse AbortReceiveConnectorAllConnections(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // No IP is needed here. Only the connector id is passed on, and no session is logged.
            InboundController.KillAllConnection(req.Parameters[0]);

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = string.Empty };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetReceiveConnectorConversation(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No receive connector id specified!");
            }

            // The connector's dialogs are serialized compactly, and an empty result is still a
            // successful response.
            string strMessage = JsonConvert.SerializeObject(InboundController.GetDialogs(req.Parameters[0]));

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }
}
