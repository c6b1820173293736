/*
 * Exception that carries a parsed SmtpResponse and exposes its server, codes, lines and permanence
 * as read-only properties. The second constructor parses raw reply text itself, and Message
 * reports the response's last reply line rather than a text passed to the base class.
 */
using System;

namespace DravaZo.Outbound
{
    public class SmtpServerException : Exception
    {
        private readonly SmtpResponse _response;

        public SmtpServerException(SmtpResponse response)
        {
            _response = response;
        }

        public SmtpServerException(string message, string serverAndPort)
        {
            _response = new SmtpResponse(message, serverAndPort);
        }

        public string RemoteServer { get { return Response.Server; } }
        public SmtpResponse Response { get { return _response; } }
        public string EnhancedCode { get { return Response.EnhancedCode; } }
        public string ResponseCode { get { return Response.Code; } }
        public string ResponseMessage { get { return Response.Message; } }
        public string[] ResponseMessageList { get { return Response.MessageList; } }
        public bool IsPermanent { get { return Response.HasPermanentError; } }
        public override string Message { get { return Response.Message; } }

    }
}
