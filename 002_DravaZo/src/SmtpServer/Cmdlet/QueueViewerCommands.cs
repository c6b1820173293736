/*
 * Gives command clients a view of the message queue held in the static QueueDatabase and a way to
 * change it. Four read handlers parse a QueueFilter from JSON in the first parameter and return
 * either a count as text or a serialized result, without logging. AbortMessages and ClearQueue
 * change the queue inside a per-thread log session that is removed on both return paths. They pass
 * the whole exception to LogError instead of only its message. Exceptions inside any handler's try
 * become Success=false responses carrying the message.
 */
using System;
using System.Collections.Generic;
using DravaZo.Cmdlet;
using DravaZo.Log;
using Newtonsoft.Json;

class QueueViewerCommands
{
    public static CommandResponse GetQueueCount(CommandRequest req)
    {
        try
        {
            // A filter is required, so an empty parameter list fails before the database is
            // queried.
            if (req.Parameters.Length < 1)
            {
                throw new Exception("Invalid parameter for QueueViewer.GetList");
            }

            QueueFilter filter = JsonConvert.DeserializeObject<QueueFilter>(req.Parameters[0]);

            // Statuses are counted with the same filter that GetQueueList uses; the number is sent
            // as plain text, for example 7 becomes "7".
            string strMessage = string.Format("{0}", QueueDatabase.CountStatuses(filter));
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetQueueList(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length < 1)
            {
                throw new Exception("Invalid parameter for QueueViewer.GetList");
            }

            QueueFilter filter = JsonConvert.DeserializeObject<QueueFilter>(req.Parameters[0]);

            // The result is serialized as compact JSON and can be paged or narrowed only through
            // fields of the filter.
            string strMessage = JsonConvert.SerializeObject(QueueDatabase.GetQueueStatuses(filter));
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetItemList(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length < 1)
            {
                throw new Exception("Invalid parameter for QueueViewer.GetList");
            }

            QueueFilter filter = JsonConvert.DeserializeObject<QueueFilter>(req.Parameters[0]);

            // This uses the same QueueFilter type as GetQueueList but reads from GetJournal
            // instead of GetQueueStatuses.
            string strMessage = JsonConvert.SerializeObject(QueueDatabase.GetJournal(filter));
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetItemCount(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length < 1)
            {
                throw new Exception("Invalid parameter for QueueViewer.GetItemCount");
            }

            QueueFilter filter = JsonConvert.DeserializeObject<QueueFilter>(req.Parameters[0]);

            // Messages are counted rather than statuses, and the number is returned as plain text.
            string strMessage = string.Format("{0}", QueueDatabase.CountMessages(filter));
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse AbortMessages(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("QueueViewer.AbortMessage command received.");

            // Both a missing and an empty first parameter are rejected before any splitting, so
            // the database is never called with no input at all.
            if (req.Parameters.Length == 0 || string.IsNullOrEmpty(req.Parameters[0]))
            {
                throw new Exception("No recipient id specified!");
            }

            // Ids may be separated by commas or semicolons, and empty pieces are dropped; for
            // example, "12,,13;x" gives the pieces "12", "13" and "x".
            string[] arrRecId = req.Parameters[0].Split(",;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            List<long> list = new List<long>();
            foreach (string idValue in arrRecId)
            {
                long recId;
                // Pieces that are not valid 64-bit integers are skipped silently, so "12,,13;x"
                // becomes [12, 13]. If no piece parses, an empty array is still passed on and the
                // command reports success.
                if (long.TryParse(idValue, out recId))
                {
                    list.Add(recId);
                }
            }

            // All parsed ids go to the database in one call, in the order they appeared in the
            // parameter.
            QueueDatabase.RemoveRecipients(list.ToArray());

            smtpLog.LogInfo("Messages were aborted.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true };
        }
        catch (Exception e)
        {
            // The full exception object is logged here, while the response carries only its
            // message.
            smtpLog.LogError(e);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse ClearQueue(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("QueueViewer.ClearQueue command received.");

            // Unlike AbortMessages, this handler checks only that a parameter exists; an empty
            // string passes through to RemoveAddressSpace.
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No address space specified!");
            }

            QueueDatabase.RemoveAddressSpace(req.Parameters[0]);

            smtpLog.LogInfo("Queue were cleared.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true };
        }
        catch (Exception e)
        {
            smtpLog.LogError(e);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }
}
