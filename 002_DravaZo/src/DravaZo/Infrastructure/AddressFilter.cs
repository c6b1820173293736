using System;

/// <summary>
/// Matches addresses against wildcard patterns or IP networks.
/// </summary>
internal class AddressFilter
{
	private string[] m_Patterns;

	/// <summary>
	/// Initializes a new instance of the <see cref="AddressFilter" /> class.
	/// </summary>
	/// <param name="patterns">The patterns.</param>
	public AddressFilter(string[] patterns)
	{
		m_Patterns = patterns;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="AddressFilter" /> class.
	/// </summary>
	/// <param name="pattern">The pattern.</param>
	public AddressFilter(string pattern)
	{
		m_Patterns = new string[] { pattern };
	}

	/// <summary>
	/// Matches the address against the patterns.
	/// </summary>
	/// <param name="address">The address.</param>
	/// <returns>True if a pattern matches, otherwise false.</returns>
	public bool Matches(string address)
	{
		if (m_Patterns == null)
			return false;
		foreach (string pattern in m_Patterns)
		{
			if (string.IsNullOrEmpty(pattern))
				continue;
			if (pattern.IndexOfAny("*?".ToCharArray()) != -1)
			{
				if (WildcardMatcher.IsMatchIgnoreCase(address, pattern))
					return true;
			}
			else
			{
				try
				{
					IpNetwork network = new IpNetwork(pattern);
					if (network.ContainsAddress(address))
						return true;
				}
				catch (Exception)
				{
				}
			}
		}
		return false;
	}
}
