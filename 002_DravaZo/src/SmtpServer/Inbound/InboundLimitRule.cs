namespace DravaZo.Inbound
{
	/// <summary>
	/// Settings only. Limits are not enforced in this class.
	/// </summary>
	public class InboundLimitRule
	{
		/// <summary>
		/// Get/Set max count of simultaneous connections
		/// </summary>
		public int MaxConnection
		{
			get { return maxConnection; }
			set { maxConnection = value; }
		}
		public string Identity
		{
			get { return identity; }
			set { identity = value; }
		}

		/// <summary>
		/// Get/Set message rate limit for a single entity.
		/// </summary>
		public int MessageRateLimit
		{
			get { return messageRateLimit; }
			set { messageRateLimit = value; }
		}




		#region ----------Fields----------
		private string identity = string.Empty;
		/// <summary>
		/// Defaults to 20 simultaneous connections. MessageRateLimit defaults to 0.
		/// </summary>
		private int maxConnection = 20;
		private int messageRateLimit;
		#endregion
	}
}
