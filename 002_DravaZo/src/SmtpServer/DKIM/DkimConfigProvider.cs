using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DravaZo.Dkim;
using Newtonsoft.Json;

/// <summary>
/// DKIM configurations of the signing domains, one JSON file per domain in AppPaths.DkimConfigFolder.
/// </summary>
internal static class DkimConfigProvider
{
	public static void Initialize()
	{
		SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
		try
		{
			logger.LogInfo(string.Format("Checking dkim folder: {0}", AppPaths.DkimConfigFolder));
			Directory.CreateDirectory(AppPaths.DkimConfigFolder);
			foreach (string f in Directory.GetFiles(AppPaths.DkimConfigFolder, "*.json"))
			{
				try
				{
					logger.LogInfo(string.Format("Loading {0} ...", f));
					DkimConfig item = JsonConvert.DeserializeObject<DkimConfig>(File.ReadAllText(f));
					lock (syncRoot)
					{
						m_Configs[item.Domain] = item;
					}
				}
				catch (Exception e)
				{
					logger.LogError(e);
				}
			}
			logger.LogInfo("DkimConfigProvider is initialized.");
		}
		catch (Exception e)
		{
			logger.LogError(e);
		}
	}

	/// <summary>
	/// Determine whether mail of the specified domain is to be signed.
	/// </summary>
	public static bool ContainsDomain(string domain)
	{
		DkimConfig config = string.IsNullOrEmpty(domain) ? null : GetConfig(domain);
		return config != null && config.IsEnabled;
	}

	/// <summary>
	/// Get the configuration of a domain, null if none.
	/// </summary>
	public static DkimConfig GetConfig(string domain)
	{
		lock (syncRoot)
		{
			DkimConfig config;
			m_Configs.TryGetValue(domain, out config);
			return config;
		}
	}

	public static DkimConfig[] GetAllConfigs()
	{
		lock (syncRoot)
		{
			List<DkimConfig> list = new List<DkimConfig>(m_Configs.Values);
			list.Sort((i, j) => { return string.Compare(i.Domain, j.Domain, true); });
			return list.ToArray();
		}
	}

	/// <summary>
	/// Add a domain; a key (2048 or 1024 bits) is generated when the configuration has none.
	/// </summary>
	public static void AddConfig(DkimConfig config, bool use2048)
	{
		lock (syncRoot)
		{
			if (m_Configs.ContainsKey(config.Domain))
			{
				throw new Exception(string.Format("Domain:{0} has been existed!", config.Domain));
			}
			if (string.IsNullOrEmpty(config.PrivateKey))
			{
				GenerateKey(config, use2048);
			}
			Save(config);
			m_Configs[config.Domain] = config;
		}
	}

	/// <summary>
	/// Update a domain; a new key (2048 or 1024 bits) is generated when asked or when the configuration has none.
	/// </summary>
	public static void UpdateConfig(DkimConfig config, bool useNewKey, bool use2048)
	{
		lock (syncRoot)
		{
			if (!m_Configs.ContainsKey(config.Domain))
			{
				throw new Exception(string.Format("Domain:{0} does not existed!", config.Domain));
			}
			if (useNewKey || string.IsNullOrEmpty(config.PrivateKey))
			{
				GenerateKey(config, use2048);
			}
			Save(config);
			m_Configs[config.Domain] = config;
		}
	}

	public static void RemoveConfig(string domain)
	{
		lock (syncRoot)
		{
			File.Delete(GetFile(domain));
			m_Configs.Remove(domain);
		}
	}

	private static void GenerateKey(DkimConfig config, bool use2048)
	{
		config.KeySize = use2048 ? 2048 : 1024;
		RsaKey key = RsaKey.GenerateKey(config.KeySize);
		string base64 = Convert.ToBase64String(RsaKeyFormat.EncodePkcs1Private(key));
		StringBuilder pem = new StringBuilder("-----BEGIN RSA PRIVATE KEY-----\n");
		for (int i = 0; i < base64.Length; i += 64)
		{
			pem.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
		}
		config.PrivateKey = pem.Append("-----END RSA PRIVATE KEY-----\n").ToString();
		config.PublicKey = Convert.ToBase64String(RsaKeyFormat.EncodeSubjectPublic(key));
	}

	private static void Save(DkimConfig config)
	{
		File.WriteAllText(GetFile(config.Domain), JsonConvert.SerializeObject(config, Formatting.Indented));
	}

	private static string GetFile(string domain)
	{
		return Path.Combine(AppPaths.DkimConfigFolder, string.Format("{0}.json", domain.ToLowerInvariant()));
	}

	private static Dictionary<string, DkimConfig> m_Configs = new Dictionary<string, DkimConfig>(StringComparer.OrdinalIgnoreCase);

	private static readonly object syncRoot = new object();
}
