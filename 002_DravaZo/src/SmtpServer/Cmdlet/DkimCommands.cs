using System;
using DravaZo.Cmdlet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class DkimCommands
{
    public static CommandResponse ListDkimDomains(CommandRequest request)
    {
        try
        {
            string result = JsonConvert.SerializeObject(DkimConfigProvider.GetAllConfigs());
            return new CommandResponse
            {
                Command = request.Command,
                Success = true,
                ResponseBody = result
            };
        }
        catch (Exception xcp)
        {
            return new CommandResponse
            {
                Command = request.Command,
                Success = false,
                ResponseBody = xcp.Message
            };
        }
    }

    public static CommandResponse GetDkimDomain(CommandRequest request)
    {
        try
        {
            if (request.Parameters.Length == 0)
            {
                throw new Exception("No Dkim domain specified!");
            }
            string result = JsonConvert.SerializeObject(DkimConfigProvider.GetConfig(request.Parameters[0]));
            return new CommandResponse
            {
                Command = request.Command,
                Success = true,
                ResponseBody = result
            };
        }
        catch (Exception xcp)
        {
            return new CommandResponse
            {
                Command = request.Command,
                Success = false,
                ResponseBody = xcp.Message
            };
        }
    }

    public static CommandResponse CreateDkimDomain(CommandRequest request)
    {
        SmtpSessionLogger logger = ThreadLogManager.StartDefaultSession();
        try
        {
            logger.LogInfo("Dkim.Create command received.");
            if (request.Parameters.Length == 0)
            {
                throw new Exception("No Dkim configuration specified!");
            }
            string setting = request.Parameters[0];
            bool use2048 = false;
            if (request.Parameters.Length > 1 && string.Compare(request.Parameters[1], "true", true) == 0)
            {
                use2048 = true;
            }
            DravaZo.Dkim.DkimConfig config = JsonConvert.DeserializeObject<DravaZo.Dkim.DkimConfig>(setting);
            DkimConfigProvider.AddConfig(config, use2048);
            string result = JsonConvert.SerializeObject(config);
            logger.LogInfo("Dkim created.");
            logger.LogSend(HidePrivateKey(result));
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse
            {
                Command = request.Command,
                Success = true,
                ResponseBody = result
            };
        }
        catch (Exception xcp)
        {
            logger.LogError(xcp.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse
            {
                Command = request.Command,
                Success = false,
                ResponseBody = xcp.Message
            };
        }
    }

    public static CommandResponse SetDkimDomain(CommandRequest request)
    {
        SmtpSessionLogger logger = ThreadLogManager.StartDefaultSession();
        try
        {
            logger.LogInfo("Dkim.Set command received.");
            if (request.Parameters.Length == 0)
            {
                throw new Exception("No Dkim configuration specified!");
            }
            string setting = request.Parameters[0];
            bool generateKey = false;
            bool use2048 = false;
            if (request.Parameters.Length > 1 && string.Compare(request.Parameters[1], "true", true) == 0)
            {
                generateKey = true;
            }
            if (request.Parameters.Length > 2 && string.Compare(request.Parameters[2], "true", true) == 0)
            {
                use2048 = true;
            }
            DravaZo.Dkim.DkimConfig config = JsonConvert.DeserializeObject<DravaZo.Dkim.DkimConfig>(setting);
            if (string.IsNullOrEmpty(config.PrivateKey))
            {
                generateKey = true;
            }

            DkimConfigProvider.UpdateConfig(config, generateKey, use2048);
            string result = JsonConvert.SerializeObject(config);
            logger.LogInfo("Dkim updated.");
            logger.LogSend(HidePrivateKey(result));
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse
            {
                Command = request.Command,
                Success = true,
                ResponseBody = result
            };
        }
        catch (Exception xcp)
        {
            logger.LogError(xcp.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse
            {
                Command = request.Command,
                Success = false,
                ResponseBody = xcp.Message
            };
        }
    }

    public static CommandResponse DeleteDkimDomain(CommandRequest request)
    {
        SmtpSessionLogger logger = ThreadLogManager.StartDefaultSession();
        try
        {
            logger.LogInfo("Dkim.Delete command received.");
            if (request.Parameters.Length == 0)
            {
                throw new Exception("No Dkim domain specified!");
            }
            string domain = request.Parameters[0];
            logger.LogInfo(string.Format("Delete {0} ...", domain));
            DkimConfigProvider.RemoveConfig(domain);
            logger.LogInfo("Dkim domain deleted.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse
            {
                Command = request.Command,
                Success = true
            };
        }
        catch (Exception xcp)
        {
            logger.LogError(xcp.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse
            {
                Command = request.Command,
                Success = false,
                ResponseBody = xcp.Message
            };
        }
    }

    private static string HidePrivateKey(string json)
    {
        JObject item = JToken.Parse(json) as JObject;
        if (item == null)
        {
            return json;
        }
        item.Remove("PrivateKey");
        return item.ToString(Formatting.None);
    }
}
