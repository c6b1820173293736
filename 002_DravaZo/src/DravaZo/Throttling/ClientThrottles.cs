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
	/// Gets or sets the global rate limiter.
	/// </summary>
	public RateLimiter GlobalThrottle { get; set; }
	/// <summary>
	/// Gets or sets the per-client rate limiter.
	/// </summary>
	public RateLimiter ClientThrottle { get; set; }
}
