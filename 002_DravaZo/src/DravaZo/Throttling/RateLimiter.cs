using System;
using System.Collections.Generic;
using DravaZo.Throttling;

/// <summary>
/// Defines a hierarchical rate limiter applying the global limit first, then the limit of a specific identifier (e.g. recipient or auth-user).
/// </summary>
internal class RateLimiter
{
	/// <summary>
	/// Gets the global rate counter.
	/// </summary>
	public RateCounter TotalCounter { get; private set; }
	private int m_GlobalLimit;
	private int m_DefaultLimit;
	/// <summary>
	/// Gets or sets how long to keep idle rate counters, e.g. counters identified by remote IP address
	/// or recipient identifiers that are no longer used.
	/// </summary>
	public int ExpirationSeconds { set; get; } = 60;
	/// <summary>
	/// Gets the time this limiter was created.
	/// </summary>
	public DateTime WindowStart { get; private set; } = DateTime.UtcNow;
	private Dictionary<string, RateCounter> m_RateCounters = new Dictionary<string, RateCounter>(StringComparer.Ordinal);
	private Dictionary<string, int> m_MaxRates = new Dictionary<string, int>(StringComparer.Ordinal);


	/// <summary>
	/// Initializes a new instance of the <see cref="RateLimiter" /> class.
	/// </summary>
	/// <param name="globalLimit">The global limit.</param>
	/// <param name="defaultLimit">The default limit per identifier.</param>
	public RateLimiter(int globalLimit, int defaultLimit)
	{
		GlobalLimit = globalLimit;
		DefaultLimit = defaultLimit;
		TotalCounter = new RateCounter("Total", globalLimit);
	}
	/// <summary>
	/// Initializes a new instance of the <see cref="RateLimiter" /> class.
	/// </summary>
	/// <param name="globalLimit">The global limit.</param>
	/// <param name="defaultLimit">The default limit per identifier.</param>
	/// <param name="limitSettings">The limit settings.</param>
	public RateLimiter(int globalLimit, int defaultLimit, LimitSetting[] limitSettings)
	{
		GlobalLimit = globalLimit;
		DefaultLimit = defaultLimit;
		TotalCounter = new RateCounter("Total", globalLimit);
		UpdateLimitsInternal(limitSettings);
	}
	/// <summary>
	/// Gets the current global rate.
	/// </summary>
	public int GlobalRate => TotalCounter != null ? TotalCounter.Rate : 0;
	/// <summary>
	/// Rate limit check.
	/// </summary>
	/// <returns>True if global limit is reached; otherwise false.</returns>
	public bool IsGlobalBlocked() => GlobalLimit > 0 && !(GlobalRate < GlobalLimit);
	/// <summary>
	/// Rate limit check.
	/// </summary>
	/// <param name="identifier">The recipient or session identifier.</param>
	/// <returns>True if limit is reached; otherwise false.</returns>
	public bool IsKeyBlocked(string identifier)
	{
		RateCounter counter = FindCounter(identifier);
		return counter == null ? false : counter.MaxRate > 0 && !(counter.Rate < counter.MaxRate);
	}
	/// <summary>
	/// Rate limit check including global limit.
	/// </summary>
	/// <param name="identifier">The recipient or session identifier.</param>
	/// <returns>True if limit is reached; otherwise false.</returns>
	public bool IsBlocked(string identifier)
	{
		if (GlobalLimit > 0 && GlobalRate >= GlobalLimit)
		{
			return true;
		}
		RateCounter counter = FindCounter(identifier);
		return counter == null ? false : counter.MaxRate > 0 && !(counter.Rate < counter.MaxRate);
	}
	/// <summary>
	/// Updates the throttle limits.
	/// </summary>
	/// <param name="limitSettings">The limit settings.</param>
	public void SetLimits(LimitSetting[] limitSettings)
	{
		UpdateLimitsInternal(limitSettings);
	}
	/// <summary>
	/// Updates the throttle limit.
	/// </summary>
	/// <param name="limitSetting">The limit setting.</param>
	public void SetLimit(LimitSetting limitSetting)
	{
		m_MaxRates[limitSetting.Identifier] = limitSetting.MaxValue;
		// NOTE: also update the limit for existing counters; if no new counter is created for certain users:
		// Example: all users are allowed 10 messages per minute, only user1 is allowed 2 messages per minute.
		//          The first configuration loaded creates a counter for username "user1", using a limit of 2 messages.
		//          These limits are updated later: If user1 no longer has a specific limit, but the global limit is 10,
		//          the counter still maintains the limit of 2, because it is never recreated: for this reason we update values here.
		if (m_RateCounters.ContainsKey(limitSetting.Identifier)) {
			m_RateCounters[limitSetting.Identifier].MaxRate = limitSetting.MaxValue;
		}
	}
	/// <summary>
	/// Removes the counter for the given identifier.
	/// </summary>
	/// <param name="identifier">The key to remove.</param>
	public void RemoveCounter(string identifier)
	{
		m_RateCounters.Remove(identifier);
	}
	private void UpdateLimitsInternal(LimitSetting[] limitSettings)
	{
		m_MaxRates.Clear();
		foreach (LimitSetting limitSetting in limitSettings ?? new LimitSetting[0]) {
			m_MaxRates[limitSetting.Identifier] = limitSetting.MaxValue;
		}
		// NOTE: Also update the limit for existing counters; if no new counter is created for certain users:
		// Example: all users are allowed 10 messages per minute, only user1 is allowed 2 messages per minute.
		//          The first configuration loaded creates a counter for username "user1", using a limit of 2 messages.
		//          These limits are updated later: If user1 no longer has a specific limit, but the global limit is 10,
		//          the counter still maintains the limit of 2, because it is never recreated: for this reason we update values here.
		foreach (string identifier in m_RateCounters.Keys) {
			m_RateCounters[identifier].MaxRate = GetMaxRate(identifier);
		}
	}
	private int GetMaxRate(string identifier)
	{
		return !m_MaxRates.ContainsKey(identifier) ? DefaultLimit : m_MaxRates[identifier];
	}
	/// <summary>
	/// Returns the throttle counter for a specific identifier, if a counter has been created.
	/// </summary>
	/// <param name="identifier">The identifier.</param>
	/// <returns></returns>
	public RateCounter FindCounter(string identifier)
	{
		if (!m_RateCounters.ContainsKey(identifier)) {
			return null;
		}
		return m_RateCounters[identifier];
	}
	/// <summary>
	/// Returns the throttle counter for a specific identifier, creating the counter if needed.
	/// </summary>
	/// <param name="identifier">The identifier.</param>
	/// <returns></returns>
	public RateCounter GetCounter(string identifier)
	{
		return GetOrCreateCounter(identifier);
	}
	/// <summary>
	/// Returns the throttle counter for a specific identifier, creating the counter if needed.
	/// </summary>
	/// <param name="identifier">The identifier.</param>
	/// <returns></returns>
	private RateCounter GetOrCreateCounter(string identifier)
	{
		if (m_RateCounters.ContainsKey(identifier))
			return m_RateCounters[identifier];
		RateCounter counter = new RateCounter(identifier, GetMaxRate(identifier));
		counter.ExpirationSeconds = ExpirationSeconds;
		m_RateCounters.Add(identifier, counter);
		return counter;
	}
	/// <summary>
	/// Starts a transaction where the affected counters are only updated at commit,
	/// and can be rolled back without affecting the counters.
	/// </summary>
	/// <param name="identifier">The identifier.</param>
	public void BeginHold(string identifier)
	{
		TotalCounter.BeginHold();
		GetOrCreateCounter(identifier).BeginHold();
	}
	/// <summary>
	/// Commits a transaction started with <see cref="BeginHold(string)" />.
	/// </summary>
	/// <param name="identifier">The identifier.</param>
	public void CommitHold(string identifier)
	{
		TotalCounter.CommitHold();
		GetOrCreateCounter(identifier).CommitHold();
	}
	/// <summary>
	/// Rollbacks a transaction started with <see cref="BeginHold(string)" />.
	/// </summary>
	/// <param name="identifier">The identifier.</param>
	public void CancelHold(string identifier)
	{
		TotalCounter.CancelHold();
		GetOrCreateCounter(identifier).CancelHold();
	}
	/// <summary>
	/// Removes all counters that currently have 0 rate.
	/// </summary>
	public void RemoveIdleCounters()
	{
		// remove counters with 0 rates from dictionary
		List<string> identifiersToRemove = new List<string>();
		foreach (RateCounter rateCounter in m_RateCounters.Values)
		{
			if (rateCounter.Rate == 0)
				identifiersToRemove.Add(rateCounter.Identifier);
		}
		foreach (string identifier in identifiersToRemove)
		{
			m_RateCounters.Remove(identifier);
		}
	}
	/// <summary>
	/// Resets all throttle counters.
	/// </summary>
	public void ClearCounters()
	{
		m_RateCounters.Clear();
	}
	/// <summary>
	/// Returns the counters sorted by rate, preceded by the global counter.
	/// </summary>
	/// <returns>The rate counters.</returns>
	public RateCounter[] GetSnapshot()
	{
		RemoveIdleCounters();
		List<RateCounter> sortedCounters = new List<RateCounter>();
		foreach (RateCounter rateCounter in m_RateCounters.Values)
			sortedCounters.Add(rateCounter);
		sortedCounters.Sort((a, b) =>
		{
			if (a.Rate == b.Rate)
				return 0;
			return a.Rate >= b.Rate ? -1 : 1;
		});
		RateCounter globalCounter = new RateCounter("Total", GlobalLimit)
		{
			Rate = GlobalRate
		};
		sortedCounters.Insert(0, globalCounter);
		return sortedCounters.ToArray();
	}
	/// <summary>
	/// Gets the global limit.
	/// </summary>
	/// <value>
	/// The global limit.
	/// </value>
	public int GlobalLimit
	{
		private set { m_GlobalLimit = value; }
		get { return m_GlobalLimit; }
	}
	/// <summary>
	/// Gets the limit used for identifiers without a specific limit.
	/// </summary>
	/// <value>
	/// The default limit.
	/// </value>
	public int DefaultLimit
	{
		private set { m_DefaultLimit = value; }
		get { return m_DefaultLimit; }
	}
}
