using System;
using DravaZo.Cmdlet;
using DravaZo.Routing;
using Newtonsoft.Json;

internal class RoutingRuleCommands
{
    public static CommandResponse GetRoutingRules(CommandRequest req)
    {
        try
        {
            string strMessage = JsonConvert.SerializeObject(RoutingRuleStore.GetAllRules());

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse GetRoutingRule(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No rule id specified!");
            }

            string strMessage = JsonConvert.SerializeObject(RoutingRuleStore.GetRule(req.Parameters[0]));

            return new CommandResponse { Command = req.Command, Success = true, ResponseBody = strMessage };
        }
        catch (Exception e)
        {
            return new CommandResponse { Command = req.Command, Success = false, ResponseBody = e.Message };
        }
    }

    public static CommandResponse CreateRoutingRule(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.Write("RoutingRule.Create command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No routing rule configuration specified!");
            }

            string strParameter = req.Parameters[0];
            smtpLog.WriteDetail(strParameter);

            RoutingRule rule = JsonConvert.DeserializeObject<RoutingRule>(strParameter);
            RoutingRuleStore.AddRule(rule);
            smtpLog.Write("Routing rule created.");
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

    public static CommandResponse SetRoutingRule(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.Write("RoutingRule.Set command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No rule configuration specified!");
            }

            string strParameter = req.Parameters[0];
            smtpLog.WriteDetail(strParameter);

            RoutingRule rule = JsonConvert.DeserializeObject<RoutingRule>(strParameter);
            RoutingRuleStore.UpdateRule(rule);
            smtpLog.Write("Routing rule updated.");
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

    public static CommandResponse DeleteRoutingRule(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.Write("RoutingRule.Delete command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No routing rule id specified!");
            }

            string strRuleId = req.Parameters[0];
            smtpLog.Write(string.Format("Delete {0} ...", strRuleId));

            RoutingRuleStore.RemoveRule(strRuleId);
            smtpLog.Write("Rule deleted.");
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
