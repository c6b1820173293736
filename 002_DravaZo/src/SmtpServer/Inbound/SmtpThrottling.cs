using System.Linq;

namespace DravaZo.Inbound
{
	/// <summary>
	/// Plain holder of per-entity limits. Nothing is checked or enforced in this class.
	/// </summary>
	public class SmtpThrottling
	{
		/// <summary>
		/// Get/Set identity of the session entity, such as user name, IP address or domain name.
		/// </summary>
		public string Entity
		{
			get { return entity; }
			set { entity = value; }
		}

		/// <summary>
		/// Get/Set max count of simultaneous connections within one entity.
		/// </summary>
		public int MaxConnection
		{
			get { return maxConnection; }
			set { maxConnection = value; }
		}

		/// <summary>
		/// Get/Set max connections count that can be inbounded in a minute from one entity.
		/// </summary>
		public int ConnectionPerMinute
		{
			get { return connectionPerMinute; }
			set { connectionPerMinute = value; }
		}

		/// <summary>
		/// Get/Set max count of local-delivery message that can be processed in a minute from one entity.
		/// </summary>
		public int MessagePerMinute
		{
			get { return messagePerMinute; }
			set { messagePerMinute = value; }
		}

		/// <summary>
		/// Get/Set max count of message in a connection session for each entity.
		/// </summary>
		public int MessagePerConnection
		{
			get { return messagePerConnection; }
			set { messagePerConnection = value; }
		}

		/// <summary>
		/// Get/Set max count of recipient for one message each entity.
		/// </summary>
		public int RecipientPerMessage
		{
			get { return recipientPerMessage; }
			set { recipientPerMessage = value; }
		}

		/// <summary>
		/// Get/Set max size of a message that can be accepted.
		/// </summary>
		public int MaxMessageSize
		{
			get { return maxMessageSize; }
			set { maxMessageSize = value; }
		}

		/// <summary>
		/// Get/Set max size of a message header
		/// </summary>
		public int MaxHeaderSize
		{
			get { return maxHeaderSize; }
			set { maxHeaderSize = value; }
		}

		#region ----------Fields----------
		private string entity = string.Empty;
		/// <summary>
		/// MaxConnection, ConnectionPerMinute and MessagePerMinute default to 0.
		/// </summary>
		private int maxConnection;
		private int connectionPerMinute;
		private int messagePerMinute;
		/// <summary>
		/// By default a session allows 20 messages, each with up to 200 recipients.
		/// </summary>
		private int messagePerConnection = 20;
		private int recipientPerMessage = 200;
		/// <summary>
		/// Size defaults are 36 for the message and 256 for the header. Units come from the code
		/// that reads these values.
		/// </summary>
		private int maxMessageSize = 36;
		private int maxHeaderSize = 256;
		#endregion
	}
}
