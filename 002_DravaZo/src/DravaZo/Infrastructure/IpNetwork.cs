using System;
using System.Net;

/// <summary>
/// Helper class to store CIDR blocks and match IP patterns.
/// </summary>
internal class IpNetwork
{
	/// <summary>
	/// Initializes a new instance of the <see cref="IpNetwork" /> class.
	/// </summary>
	/// <param name="value">The value.</param>
	/// <exception cref="ArgumentNullException">value</exception>
	/// <exception cref="ArgumentException">Invalid CIDR notation. - value</exception>
	public IpNetwork(string value)
	{
		if (value == null)
		{
			throw new ArgumentNullException(nameof(value));
		}

		// split value
		string[] splitted = value.Split('/');
		if (splitted.Length == 1)
		{
			// no prefix specified, use the full address length
			if (!IPAddress.TryParse(splitted[0], out IPAddress ip))
				return;
			m_Bytes = ip.GetAddressBytes();
			m_Prefix = m_Bytes.Length * 8;
		}
		else if (splitted.Length == 2)
		{
			// CIDR notation, parse, split into ip
			if (!IPAddress.TryParse(splitted[0], out IPAddress ip))
				return;
			m_Bytes = ip.GetAddressBytes();
			if (!int.TryParse(splitted[1], out m_Prefix) || m_Prefix < 0)
			{
				m_Prefix = m_Bytes.Length * 8;
			}
			if (m_Prefix > m_Bytes.Length * 8)
			{
				m_Prefix = m_Bytes.Length * 8;
				return;
			}
		}
		else
		{
			throw new ArgumentException(@"Invalid CIDR notation.", nameof(value));
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="IpNetwork" /> class.
	/// </summary>
	/// <param name="bytes">The IP address bytes.</param>
	/// <param name="prefix">The network prefix.</param>
	public IpNetwork(byte[] bytes, int prefix)
	{
		m_Bytes = bytes;
		m_Prefix = prefix;
		if (m_Prefix > m_Bytes.Length * 8)
		{
			m_Prefix = m_Bytes.Length * 8;
		}
	}

	/// <summary>
	/// Matches this item against an IP address string.
	/// </summary>
	/// <param name="ip">String representation of the IP address</param>
	/// <returns>True if address matches, otherwise false</returns>
	public bool ContainsAddress(string ip)
	{
		try
		{
			if (ip == null)
				return false;
			byte[] ipBytes = IPAddress.Parse(ip).GetAddressBytes();
			return ContainsAddressBytes(ipBytes);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Matches the specified IP address.
	/// </summary>
	/// <param name="ipBytes">The IP address.</param>
	/// <returns>True if address matches, otherwise false</returns>
	public bool ContainsAddressBytes(byte[] ipBytes)
	{
		// sanity check
		if (ipBytes == null || m_Bytes == null)
			return false;

		// ipv4 and ipv6 do not match
		if (ipBytes.Length != m_Bytes.Length)
			return false;

		// iterate the bytes, while there are at least 8 bits left
		int position = 0;
		int prefix;
		for (prefix = m_Prefix; prefix >= 8; prefix -= 8)
		{
			// match all full bytes of prefix
			if (ipBytes[position] != m_Bytes[position])
				return false;
			// move to next byte
			position++;
		}

		// if there are bits remaining, match them
		if (prefix > 0)
		{
			byte netmask = (byte)~(255 >> prefix);
			if ((ipBytes[position] & netmask) != (m_Bytes[position] & netmask))
				return false;
		}

		return true;
	}

	/// <summary>
	/// Matches the IP to local networks.
	/// </summary>
	/// <param name="ip">String representation of the IP address</param>
	/// <returns>True if it is a local IP address, false otherwise.</returns>
	public static bool IsPrivateAddress(string ip)
	{
		try
		{
			byte[] ipBytes = IPAddress.Parse(ip).GetAddressBytes();
			return IsPrivateAddressBytes(ipBytes);
		} catch
		{
			return false;
		}
	}

	/// <summary>
	/// Matches the IP to local networks: loopback 127.0.0.1, IPv6 ::1, 192.168.x.x, 172.16.x.x/12, 10.x.x.x or fe80::/10.
	/// </summary>
	/// <param name="ipBytes">IP bytes</param>
	/// <returns>True if it is a local IP address, false otherwise.</returns>
	public static bool IsPrivateAddressBytes(byte[] ipBytes)
	{
		string[] localNetworks = new string[] { "127.0.0.1", "::1", "192.168.0.0/16", "172.16.0.0/12", "10.0.0.0/8", "fe80::/10" };

		foreach (string network in localNetworks)
		{
			IpNetwork block = new IpNetwork(network);
			if (block.ContainsAddressBytes(ipBytes))
			{
				return true;
			}
		}

		return false;
	}

	private readonly byte[] m_Bytes;
	private readonly int m_Prefix;
}
