/*
 * Manages pickup folder definitions through the static PickupController. The two read handlers
 * serialize controller results to JSON without logging. Create, set and delete open a per-thread
 * log session, log the request, and remove the session on success and in the catch. Create and set
 * expect a PickupFolder as JSON in the first parameter, while delete takes the folder name as
 * plain text. Exceptions inside a handler's try become Success=false responses with the exception
 * message as the body.
 */
using System;
using DravaZo.Cmdlet;
using DravaZo.Pickup;
using Newtonsoft.Json;

internal class PickupFolderCommands
{
    public static CommandResponse GetPickupFolders(CommandRequest req)
    {
        try
        {
            // No parameters are read; the controller's folder collection is serialized as it is
            // returned.
            string strMessage = JsonConvert.SerializeObject(PickupController.GetFolders());

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetPickupFolder(CommandRequest req)
    {
        try
        {
            // Only Parameters[0] is read, and it is passed unchanged to GetFolder.
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No pick folder specified!");
            }

            // The single folder is wrapped in a one-element array, so the body is a JSON array
            // holding one folder rather than a bare object.
            string strMessage = JsonConvert.SerializeObject(new[] { PickupController.GetFolder(req.Parameters[0]) });

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse CreatePickupFolder(CommandRequest req)
    {
        // The session is started outside the try, so a failure here is not converted into a failed
        // response.
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("PickupFolder.Create command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No pick folder configuration specified!");
            }

            string strParameter = req.Parameters[0];
            // The request JSON is logged before deserialization, so invalid input is still
            // recorded before the error from the parser.
            smtpLog.LogDebug(strParameter);

            PickupFolder folder = JsonConvert.DeserializeObject<PickupFolder>(strParameter);
            // A deserialization or controller failure skips the success log and is reported
            // through the catch.
            PickupController.AddFolder(folder);
            smtpLog.LogInfo("PickupFolder created.");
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

    public static CommandResponse SetPickupFolder(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("PickupFolder.Set command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No pick folder configuration specified!");
            }

            string strParameter = req.Parameters[0];
            smtpLog.LogDebug(strParameter);

            PickupFolder folder = JsonConvert.DeserializeObject<PickupFolder>(strParameter);
            // The same JSON shape is accepted as for CreatePickupFolder, but here it is handed to
            // UpdateFolder instead of AddFolder.
            PickupController.UpdateFolder(folder);
            smtpLog.LogInfo("PickupFolder updated.");
            ThreadLogManager.RemoveThreadSession();
            // The body re-serializes the folder object that was passed to UpdateFolder, not a
            // value fetched back from the controller.
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = JsonConvert.SerializeObject(folder) };
        }
        catch (Exception e)
        {
            smtpLog.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse DeletePickupFolder(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("PickupFolder.Delete command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No pick folder specified!");
            }

            string strFolder = req.Parameters[0];
            // The target name is logged before removal, so a failing RemoveFolder still leaves a
            // record of which folder was meant.
            smtpLog.LogInfo(string.Format("Delete {0} ...", strFolder));

            PickupController.RemoveFolder(strFolder);
            smtpLog.LogInfo("PickupFolder deleted.");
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
}
