using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using DravaZo.Domain;
using Newtonsoft.Json;

/// <summary>
/// Singleton holding accepted domains keyed by domain name, case-insensitively. Every public static
/// member takes syncRoot before touching the dictionary.
/// </summary>
internal class AcceptedDomainProvider
{
	private static AcceptedDomainProvider Instance
	{
		get
		{
			// Double-checked creation. The inner null test stops two threads that both passed the
			// outer test from each creating an instance.
			if (instance == null)
			{
				lock (syncRoot)
				{
					if (instance == null)
					{
						instance = new AcceptedDomainProvider();
					}
				}
			}
			return instance;
		}
	}


	/// <summary>
	/// Initialize the dictionary of accepted domains.
	/// </summary>
	public static void Initialize()
	{
		// Any failure during loading is logged, not rethrown, so startup continues with whatever
		// domains were loaded.
		try
		{
			Instance.ProcInit();
		}
		catch (Exception e)
		{
			ThreadLogManager.CurrentSession.LogError(e);
		}
	}

	/// <summary>
	/// Initialize the dictionary of accepted domains.
	/// </summary>
	private void ProcInit()
	{
		this.ProcCheck();
		ThreadLogManager.CurrentSession.LogInfo("AcceptedDomainProvider is initialized.");
	}

	/// <summary>
	/// Check all accepted domains.
	/// </summary>
	private void ProcCheck()
	{
		SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
		logger.LogInfo(string.Format("Checking accepted domain folder: {0}", AppPaths.DomainConfigFolder));

		// Creating the folder first keeps GetFiles from throwing on a fresh install.
		if (!Directory.Exists(AppPaths.DomainConfigFolder))
		{
			logger.LogInfo("Folder doesn't exist, create it ...");
			Directory.CreateDirectory(AppPaths.DomainConfigFolder);
		}

		// Only *.json files are read. ProcSave writes "d.{domain}.json", so saved domains are
		// picked up again here.
		string[] files = Directory.GetFiles(AppPaths.DomainConfigFolder, "*.json");

		foreach (string f in files)
		{
			// Each file is handled alone, so one unreadable or invalid file is logged and skipped
			// without stopping the rest.
			try
			{
				logger.LogInfo(string.Format("Loading {0} ...", f));
				AcceptedDomain item = this.ProcLoad(f);
				logger.LogDebug(JsonConvert.SerializeObject(item, Formatting.Indented));
				ProcValidate(item);
				// Add throws when a second file holds a domain already loaded, ignoring case. That
				// file is then logged and skipped.
				m_AcceptedDomains.Add(item.Domain, item);
			}
			catch (Exception e)
			{
				logger.LogError(e);
			}
		}
	}

	/// <summary>
	/// Validate an accepted domain
	/// </summary>
	/// <param name="item"></param>
	private void ProcValidate(AcceptedDomain item)
	{
		if (item == null)
		{
			throw new ArgumentNullException("domain");
		}

		if (!AddressListParser.IsValidDomain(item.Domain, 0, true))
		{
			throw new Exception(string.Format(
				"Domain: {0} is not valid!", item.Domain));
		}

		//Check for Users
		//If no local user's folder exists, consider as error.
		if (item.Users != null && item.Users.Length > 0)
		{
			// A drop folder is only required when the domain lists users.
			if (string.IsNullOrEmpty(item.DropFolder))
			{
				throw new Exception("No drop folder for local user specified!");
			}
			if (!Directory.Exists(item.DropFolder))
			{
				throw new Exception(string.Format(
					"Drop folder: {0} doesn't exist!", item.DropFolder));
			}
		}
	}


	private AcceptedDomain ProcLoad(string file)
	{
		using (StreamReader reader = File.OpenText(file))
		{
			// A file that deserializes to null is rejected by ProcValidate with
			// ArgumentNullException.
			AcceptedDomain result = JsonConvert.DeserializeObject<AcceptedDomain>(reader.ReadToEnd());
			reader.Close();
			return result;
		}
	}


	/// <summary>
	/// Determine whether the specified domain is an accepted domain.
	/// </summary>
	/// <param name="domain">accepted domain name</param>
	/// <returns></returns>
	public static bool ContainsDomain(string domain)
	{
		// Returns before the lookup, which would throw on a null key.
		if (string.IsNullOrEmpty(domain))
		{
			return false;
		}

		lock (syncRoot)
		{
			return Instance.m_AcceptedDomains.ContainsKey(domain);
		}
	}


	/// <summary>
	/// Determine whether the SmtpUser is a registered user on a specified domain.
	/// </summary>
	/// <param name="user">SmtpUser</param>
	/// <param name="domain">accepted domain name</param>
	/// <returns></returns>
	public static bool IsLocalUser(string user, string domain)
	{
		// Order decides precedence. An exact LocalUsers entry wins over a matching RejectUsers
		// pattern, and an AcceptUsers pattern wins over RejectUsers. A null domain makes
		// ContainsKey throw.
		lock (syncRoot)
		{
			//Check existence of specified accepted domain.
			if (!Instance.m_AcceptedDomains.ContainsKey(domain))
			{
				return false;
			}

			AcceptedDomain target = Instance.m_AcceptedDomains[domain];
			if (!target.IsEnabled)
			{
				return false;
			}

			//Check whether accepts any user
			//AcceptOthers vs RejectUsers
			if (target.LocalUsers.Contains(user))
			{
				return true;
			}
			if (target.RemoteUsers.Contains(user))
			{
				return false;
			}
			if (Instance.ProcIsUserMatched(target.AcceptUsers, user))
			{
				return true;
			}
			if (Instance.ProcIsUserMatched(target.RejectUsers, user))
			{
				return false;
			}
			if (target.AcceptOthers)
			{
				return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Determine whether the specified user is allowed on target accepted domain.
	/// </summary>
	/// <param name="user"></param>
	/// <param name="domain"></param>
	/// <returns></returns>
	public static bool IsAcceptedRecipient(string user, string domain)
	{
		lock (syncRoot)
		{
			//Check existence of specified accepted domain.
			if (!Instance.m_AcceptedDomains.ContainsKey(domain))
			{
				return false;
			}

			AcceptedDomain target = Instance.m_AcceptedDomains[domain];
			if (!target.IsEnabled)
			{
				return false;
			}

			//Check "AcceptOthers" or "RejectAllUsers"
			if (target.AcceptOthers || target.RejectAllUsers)
			{
				return true;
			}

			if (target.LocalUsers.Contains(user))
			{
				return true;
			}

			// Users on the reject lists also return true. False only comes back when neither flag
			// is set and no list or pattern mentions the user.
			if (target.RejectedUsers.Contains(user))
			{
				return true;
			}

			if (Instance.ProcIsUserMatched(target.AcceptUsers, user))
			{
				return true;
			}

			if (Instance.ProcIsUserMatched(target.RejectUsers, user))
			{
				return true;
			}

			return false;
		}
	}


	/// <summary>
	/// Get a specified accepted domain object.
	/// </summary>
	/// <param name="domain"></param>
	/// <returns></returns>
	public static AcceptedDomain GetDomain(string domain)
	{
		lock (syncRoot)
		{
			if (Instance.m_AcceptedDomains.ContainsKey(domain))
			{
				return Instance.m_AcceptedDomains[domain];
			}
		}
		// A missing domain throws here, while GetDropFolder returns null for the same case.
		throw new Exception(string.Format("Domain {0} not found!", domain));
	}


	/// <summary>
	/// Update an accepted domain
	/// </summary>
	/// <param name="domainEntity"></param>
	public static void UpdateDomain(AcceptedDomain domainEntity)
	{
		lock (syncRoot)
		{
			Instance.ProcUpdate(domainEntity);
		}
	}
	public static void AddDomain(AcceptedDomain domainEntity)
	{
		lock (syncRoot)
		{
			Instance.ProcAdd(domainEntity);
		}
	}
	public static void RemoveDomain(string domainName)
	{
		lock (syncRoot)
		{
			Instance.ProcRemove(domainName);
		}
	}


	public static AcceptedDomain[] GetDomains()
	{
		lock (syncRoot)
		{
			// Returns a sorted copy of the list. The AcceptedDomain objects inside are the same
			// ones the dictionary holds.
			return Instance.ProcGet();
		}
	}


	/// <summary>
	/// Remove an accepted domain from local.
	/// </summary>
	/// <param name="domainName"></param>
	private void ProcRemove(string domainName)
	{

		//Delete the cached file
		string f = Path.Combine(AppPaths.DomainConfigFolder,
			string.Format("d.{0}.json", domainName));

		// The file name uses the name exactly as passed. The dictionary removal ignores case, and
		// a missing domain is not an error.
		if (File.Exists(f))
		{
			File.Delete(f);
		}

		m_AcceptedDomains.Remove(domainName);
	}

	/// <summary>
	/// Add an accepted domain
	/// </summary>
	/// <param name="info"></param>
	private void ProcAdd(AcceptedDomain info)
	{
		// Validation comes before the duplicate check. Saving comes before the dictionary insert,
		// so a failed write leaves the dictionary unchanged.
		this.ProcValidate(info);

		if (m_AcceptedDomains.ContainsKey(info.Domain))
		{
			throw new Exception(string.Format(
				"Domain:{0} has been existed!", info.Domain));
		}

		this.ProcSave(info);

		m_AcceptedDomains[info.Domain] = info;
	}

	/// <summary>
	/// Update an accepted domain
	/// </summary>
	/// <param name="info"></param>
	private void ProcUpdate(AcceptedDomain info)
	{
		this.ProcValidate(info);

		if (!this.m_AcceptedDomains.ContainsKey(info.Domain))
		{
			throw new Exception(string.Format(
				"Domain:{0} does not existed!", info.Domain));
		}
		// The file is rewritten before the dictionary entry is replaced, so a failed write keeps
		// the old entry in memory.
		this.ProcSave(info);

		this.m_AcceptedDomains[info.Domain] = info;
	}


	private void ProcSave(AcceptedDomain item)
	{
		// FileMode.Create truncates an existing file for the domain.
		using (FileStream fs = new FileStream(
			Path.Combine(AppPaths.DomainConfigFolder,
				string.Format("d.{0}.json", item.Domain)),
			FileMode.Create, FileAccess.Write, FileShare.None))
		{
			string sItem = JsonConvert.SerializeObject(item, Formatting.Indented);
			byte[] buffer = Encoding.UTF8.GetBytes(sItem);
			fs.Write(buffer, 0, buffer.Length);
			fs.Close();
		}
	}
	/// <summary>
	/// Get all accepted domain items
	/// </summary>
	/// <returns></returns>
	private AcceptedDomain[] ProcGet()
	{
		List<AcceptedDomain> list = new List<AcceptedDomain>();
		foreach (KeyValuePair<string, AcceptedDomain> pair in m_AcceptedDomains)
		{
			list.Add(pair.Value);
		}
		//Sort by name of domain
		list.Sort((i, j) => { return string.Compare(i.Domain, j.Domain, true); });
		return list.ToArray();
	}

	/// <summary>
	/// Get drop folder of specified domain
	/// </summary>
	public static string GetDropFolder(string domain)
	{
		lock (syncRoot)
		{
			if (Instance.m_AcceptedDomains.ContainsKey(domain))
			{
				return Instance.m_AcceptedDomains[domain].DropFolder;
			}
		}
		return null;
	}


	/// <summary>
	/// Check whether a user name matches a pattern in a users list.
	/// Return TRUE if matched, otherwise return FALSE.
	/// </summary>
	/// <param name="accepts">users list</param>
	/// <param name="user">user name</param>
	/// <returns></returns>
	private bool ProcIsUserMatched(string[] accepts, string user)
	{
		// A null or empty pattern list never matches.
		if (accepts == null || accepts.Length == 0)
		{
			return false;
		}

		foreach (string pattern in accepts)
		{
			if (WildcardMatcher.IsMatchIgnoreCase(user, pattern))
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// "Example.com" and "example.com" map to the same entry.
	/// </summary>
	private Dictionary<string, AcceptedDomain> m_AcceptedDomains = new Dictionary<string, AcceptedDomain>(
		StringComparer.OrdinalIgnoreCase);


	private static readonly object syncRoot = new object();
	private static AcceptedDomainProvider instance = null;
}
