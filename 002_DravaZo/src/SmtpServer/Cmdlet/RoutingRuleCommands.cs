/*
 * Exposes routing rules to command clients through the static RoutingRuleStore. The two read
 * handlers serialize all rules, or one rule by id, without logging. Create and set deserialize a
 * RoutingRule from JSON in the first parameter, and delete takes the rule id as plain text. Those
 * three run inside a per-thread log session that is removed on every return path. Exceptions
 * inside a handler's try become Success=false responses carrying only the message.
 */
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
            // No parameters are read; every stored rule is serialized as compact JSON.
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

            // Parameters[0] is passed unchanged as the rule id, and the single rule is returned as
            // a bare JSON value, not wrapped in an array.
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
        // The session starts outside the try, so only errors raised after it exists are logged and
        // turned into a failed response.
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("RoutingRule.Create command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No routing rule configuration specified!");
            }

            string strParameter = req.Parameters[0];
            // The rule JSON is logged before parsing, so malformed input is recorded before the
            // parser's error.
            smtpLog.LogDebug(strParameter);

            RoutingRule rule = JsonConvert.DeserializeObject<RoutingRule>(strParameter);
            // A parse failure skips AddRule and the success log entry, and is reported through the
            // catch.
            RoutingRuleStore.AddRule(rule);
            smtpLog.LogInfo("Routing rule created.");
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

    public static CommandResponse SetRoutingRule(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("RoutingRule.Set command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No rule configuration specified!");
            }

            string strParameter = req.Parameters[0];
            smtpLog.LogDebug(strParameter);

            RoutingRule rule = JsonConvert.DeserializeObject<RoutingRule>(strParameter);
            // Unlike SetPickupFolder, a successful update returns no body, so the client must call
            // GetRoutingRule to see the stored result.
            RoutingRuleStore.UpdateRule(rule);
            smtpLog.LogInfo("Routing rule updated.");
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

    public static CommandResponse DeleteRoutingRule(CommandRequest req)
    {
        SmtpSessionLogger smtpLog = ThreadLogManager.StartDefaultSession();
        try
        {
            smtpLog.LogInfo("RoutingRule.Delete command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No routing rule id specified!");
            }

            string strRuleId = req.Parameters[0];
            // The id is logged before removal, so a failing RemoveRule still records which rule
            // was targeted.
            smtpLog.LogInfo(string.Format("Delete {0} ...", strRuleId));

            RoutingRuleStore.RemoveRule(strRuleId);
            smtpLog.LogInfo("Rule deleted.");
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
