/// <summary>
/// Holds the throttling objects used for client connections.
/// </summary>
internal class ClientThrottles
{
	/// <summary>
	/// Gets or sets the connection throttling policy.
	/// </summary>
	public ConnectionThrottler Policy { get; set; }
	/// <summary>
	/// Gets or sets the connection rate limiter.
	/// </summary>
	public RateLimiter ConnectionRate { get; set; }
	/// <summary>
	/// Gets or sets the message rate limiter.
	/// </summary>
	public RateLimiter MessageRate { get; set; }
}
