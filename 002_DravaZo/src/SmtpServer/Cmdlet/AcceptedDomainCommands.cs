using System;
using Newtonsoft.Json;
using DravaZo.Cmdlet;
using DravaZo.Domain;

internal class AcceptedDomainCommands
{
    public static CommandResponse ListAcceptedDomains(CommandRequest request)
    {
        try
        {
            var result = JsonConvert.SerializeObject(AcceptedDomainProvider.GetDomains());
            return new CommandResponse { Command = request.Command, Success = true, ResponseBody = result };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = request.Command, Success = false, ResponseBody = e.Message };
        }
    }
    //AcceptedDomain.Get command
    public static CommandResponse GetAcceptedDomain(CommandRequest request)
    {
        try
        {
            if (request.Parameters.Length == 0)
                throw new Exception("No domain name specified!");

            var result = JsonConvert.SerializeObject(AcceptedDomainProvider.GetDomain(request.Parameters[0]));
            return new CommandResponse { Command = request.Command, Success = true, ResponseBody = result };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = request.Command, Success = false, ResponseBody = e.Message };
        }
    }

    //AcceptedDomain.Create command
    public static CommandResponse CreateAcceptedDomain(CommandRequest request)
    {
        var logger = ThreadLogManager.StartDefaultSession();
        try
        {
            logger.LogInfo("AcceptedDomain.Create command received.");
            if (request.Parameters.Length == 0)
                throw new Exception("No domain configuration specified!");

            var domainJson = request.Parameters[0];
            logger.LogDebug(domainJson);
            var domain = JsonConvert.DeserializeObject<AcceptedDomain>(domainJson);
            AcceptedDomainProvider.AddDomain(domain);
            logger.LogInfo("AcceptedDomain created.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = request.Command, Success = true };
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = request.Command, Success = false, ResponseBody = e.Message };
        }
    }
    //AcceptedDomain.Set command
    public static CommandResponse SetAcceptedDomain(CommandRequest request)
    {
        var logger = ThreadLogManager.StartDefaultSession();
        try
        {
            logger.LogInfo("AcceptedDomain.Set command received.");
            if (request.Parameters.Length == 0)
                throw new Exception("No domain configuration specified!");

            var domainJson = request.Parameters[0];
            logger.LogDebug(domainJson);
            var domain = JsonConvert.DeserializeObject<AcceptedDomain>(domainJson);
            AcceptedDomainProvider.UpdateDomain(domain);
            logger.LogInfo("AcceptedDomain updated.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = request.Command, Success = true };
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = request.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetDefaultDropFolder(CommandRequest request)
    {
        var logger = ThreadLogManager.StartDefaultSession();
        try
        {
            logger.LogInfo("AcceptedDomain.GetDefaultDropFolder command received.");

            var folder = AppPaths.DropFolder;
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = request.Command, Success = true, ResponseBody = folder };
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = request.Command, Success = false, ResponseBody = e.Message };
        }
    }
    //AcceptedDomain.Delete command
    public static CommandResponse DeleteAcceptedDomain(CommandRequest request)
    {
        var logger = ThreadLogManager.StartDefaultSession();
        try
        {
            logger.LogInfo("AcceptedDomain.Delete command received.");
            if (request.Parameters.Length == 0)
                throw new Exception("No domain name specified!");

            var domain = request.Parameters[0];
            logger.LogInfo($"Delete {domain} ...");
            AcceptedDomainProvider.RemoveDomain(domain);
            logger.LogInfo("AcceptedDomain deleted.");
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = request.Command, Success = true };
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse { Command = request.Command, Success = false, ResponseBody = e.Message };
        }
    }
}
