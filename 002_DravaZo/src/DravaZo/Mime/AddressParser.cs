using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DravaZo.Mime
{
    /// <summary>Parses MAIL FROM / RCPT TO arguments ("&lt;a@b&gt; KEY=VALUE ...", bare "a@b", "&lt;&gt;"), also used for pickup X-Sender / X-Receiver values.</summary>
    internal static class AddressParser
    {
        private static readonly Regex ArgumentPattern = new Regex(@"^\s*(?:<(?<address>[^>]*)>|(?<address>[^\s<>]+))(?:\s+(?<parameter>\S+))*\s*$");

        public static bool TryParseMailFrom(string argument, out RoutingAddress returnPath, out string envelopeId, out DsnFormatRequested format)
        {
            returnPath = RoutingAddress.Empty;
            envelopeId = null;
            format = DsnFormatRequested.NotSpecified;
            string address;
            Dictionary<string, string> parameters;
            if (!Split(argument, out address, out parameters) || (address.Length != 0 && !RoutingAddress.IsValidAddress(address)))
            {
                return false;
            }
            returnPath = address.Length == 0 ? RoutingAddress.NullReversePath : new RoutingAddress(address);
            parameters.TryGetValue("ENVID", out envelopeId);
            string ret;
            if (parameters.TryGetValue("RET", out ret))
            {
                format = string.Equals(ret, "HDRS", StringComparison.OrdinalIgnoreCase) ? DsnFormatRequested.Headers : string.Equals(ret, "FULL", StringComparison.OrdinalIgnoreCase) ? DsnFormatRequested.Full : DsnFormatRequested.NotSpecified;
            }
            return true;
        }


        public static bool TryParseRcptTo(string argument, out EnvelopeRecipient recipient)
        {
            recipient = null;
            string address;
            Dictionary<string, string> parameters;
            if (!Split(argument, out address, out parameters) || !RoutingAddress.IsValidAddress(address))
            {
                return false;
            }
            string notify, orcpt;
            parameters.TryGetValue("NOTIFY", out notify);
            parameters.TryGetValue("ORCPT", out orcpt);
            recipient = new EnvelopeRecipient { Address = new RoutingAddress(address), RequestedDsn = DsnTypeConverter.Parse(notify), OriginalRecipient = orcpt };
            return true;
        }


        private static bool Split(string argument, out string address, out Dictionary<string, string> parameters)
        {
            Match match = ArgumentPattern.Match(argument ?? string.Empty);
            address = match.Groups["address"].Value.Trim();
            parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Capture parameter in match.Groups["parameter"].Captures)
            {
                string[] pair = parameter.Value.Split(new char[] { '=' }, 2);
                parameters[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }
            return match.Success;
        }
    }
}
