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
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No pick folder specified!");
            }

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
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.Write("PickupFolder.Create command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No pick folder configuration specified!");
            }

            string strParameter = req.Parameters[0];
            smtpLog.WriteDetail(strParameter);

            PickupFolder folder = JsonConvert.DeserializeObject<PickupFolder>(strParameter);
            PickupController.AddFolder(folder);
            smtpLog.Write("PickupFolder created.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true };
        }
        catch (Exception e)
        {
            smtpLog.WriteError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse SetPickupFolder(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.Write("PickupFolder.Set command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No pick folder configuration specified!");
            }

            string strParameter = req.Parameters[0];
            smtpLog.WriteDetail(strParameter);

            PickupFolder folder = JsonConvert.DeserializeObject<PickupFolder>(strParameter);
            PickupController.UpdateFolder(folder);
            smtpLog.Write("PickupFolder updated.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = JsonConvert.SerializeObject(folder) };
        }
        catch (Exception e)
        {
            smtpLog.WriteError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse DeletePickupFolder(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.Write("PickupFolder.Delete command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No pick folder specified!");
            }

            string strFolder = req.Parameters[0];
            smtpLog.Write(string.Format("Delete {0} ...", strFolder));

            PickupController.RemoveFolder(strFolder);
            smtpLog.Write("PickupFolder deleted.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = true };
        }
        catch (Exception e)
        {
            smtpLog.WriteError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }
}
