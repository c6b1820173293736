/*
 * Signals that delivery to a recipient domain through a given remote server was suspended by
 * throttling, and builds its message text from those two values.
 */
using System;

namespace DravaZo.Outbound
{
    public class OutOfThrottlingException : Exception
    {
        public OutOfThrottlingException(string server, string domain)
        {
            RemoteServer = server;
            RecipientDomain = domain;
        }

        public string RemoteServer { get; private set; }
        public string RecipientDomain { get; private set; }

        public override string Message
        {
            get
            {
                return string.Format("Message to *@{0} with remote server ({1}) was suspended due to throttling", RecipientDomain, RemoteServer);
            }
        }
    }
}
