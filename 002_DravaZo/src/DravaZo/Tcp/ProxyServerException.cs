using System;

namespace DravaZo.Tcp
{
	/// <summary>
	/// Defines an exception that was encountered when trying to connect via a proxy.
	/// </summary>
	public class ProxyServerException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ProxyServerException"/> class.
		/// </summary>
		/// <param name="errorCode">The SOCKS5 error code.</param>
		/// <param name="errorMessage">The SOCKS5 error message.</param>
		/// <param name="proxyServer">The proxy server.</param>
		/// <param name="targetServer">The target server.</param>
		public ProxyServerException(int errorCode, string errorMessage, string proxyServer, string targetServer)
		{
			ErrorCode = errorCode;
			// ErrorMessage stores the full sentence with both servers, not the bare SOCKS5 text
			// passed in. Message reads this property, not the base class message, so assigning
			// ErrorMessage later also changes what Message returns.
			ErrorMessage = $"Failed to connect {targetServer} using proxy server {proxyServer}; Proxy returns {errorMessage}";
		}
		/// <summary>
		/// Gets or sets the SOCKS5 error code.
		/// </summary>
		/// <value>
		/// The error code.
		/// </value>
		public int ErrorCode { get; set; }
		/// <summary>
		/// Gets the exception message.
		/// </summary>
		/// <value>
		/// The message.
		/// </value>
		public override string Message => ErrorMessage;
		/// <summary>
		/// Gets or sets the SOCKS5 error message.
		/// </summary>
		/// <value>
		/// The error message.
		/// </value>
		public string ErrorMessage { get; set; }
	}
}
