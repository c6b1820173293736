/*
 * Lets command clients read and change journal settings and query journal entries through the
 * static JournalStore. Each handler takes a CommandRequest, reads JSON from its first parameter
 * where it needs input, and returns a CommandResponse that echoes the command name. Any exception
 * raised inside a handler's try becomes Success=false, with the exception message as the body. The
 * three handlers other than GetJournalConfig open a per-thread log session first and remove it on
 * both the success path and the failure path.
 */
using System;
using DravaZo.Cmdlet;
using DravaZo.Log;
using Newtonsoft.Json;

internal class JournalCommands
{
    /// <summary>
    /// Takes no parameters, so req.Parameters is never read. The configuration is serialized as
    /// compact JSON, and any failure in the store or the serializer yields only the exception
    /// message.
    /// </summary>
    public static CommandResponse GetJournalConfig(CommandRequest req)
    {
        try
        {
            string strMessage = JsonConvert.SerializeObject(JournalStore.GetConfig());

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse SetJournalConfig(CommandRequest req)
    {
        // The session starts before the try, so an exception here reaches the caller instead of
        // becoming a failed response. Every return inside the try and catch removes the session
        // again.
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("Journal.SetConfig command received.");

            // Only Parameters[0] is used and extra parameters are ignored. A null Parameters array
            // throws on Length and lands in the catch as a failed response.
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No journal configuration specified!");
            }

            string strParameter = req.Parameters[0];
            // The raw JSON is logged at debug level before parsing, so the text of malformed input
            // still shows in the log next to the error.
            smtpLog.LogDebug(strParameter);

            // A parse error goes to the catch and JournalStore.SetConfig is not reached.
            JournalConfig config = JsonConvert.DeserializeObject<JournalConfig>(strParameter);
            JournalStore.SetConfig(config);
            smtpLog.LogInfo("Journal config updated.");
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

    public static CommandResponse GetJournalCount(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("Journal.GetCount command received.");

            // A filter is required, so an empty parameter list fails before the store is queried.
            if (req.Parameters.Length < 1)
            {
                throw new Exception("Invalid parameter for Journal.GetCount");
            }

            JournalFilter filter = JsonConvert.DeserializeObject<JournalFilter>(req.Parameters[0]);

            // The count is sent as plain text rather than JSON; for example, a count of 42 gives
            // the body "42".
            string strMessage = string.Format("{0}", JournalStore.CountEntries(filter));
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            smtpLog.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetJournalList(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("Journal.GetList command received.");

            if (req.Parameters.Length < 1)
            {
                throw new Exception("Invalid parameter for Journal.GetList");
            }

            JournalFilter filter = JsonConvert.DeserializeObject<JournalFilter>(req.Parameters[0]);

            // The same filter JSON as GetJournalCount selects the entries. Unlike the config
            // reply, this list is serialized indented.
            string strMessage = JsonConvert.SerializeObject(JournalStore.SearchEntries(filter), Formatting.Indented);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            smtpLog.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }
}
