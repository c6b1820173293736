/*
 * Keeps one lazily created registry that resolves certificate thumbprints to X509 certificates and
 * caches them. Register opens each named store once, keeps it open for reuse, finds the thumbprint
 * and caches the first match. GetCertificate reads only that cache, so a thumbprint must be
 * registered first. Both caches ignore key case, and the shown callers reach them only under the
 * shared lock.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using DravaZo.Inbound;

class CertificateRegistry
{
	private static CertificateRegistry Instance
	{
		get
		{
			// The outer test skips the lock once the instance exists; the inner test stops two
			// threads that both saw null from each creating one.
			if (instance == null)
			{
				lock (syncRoot)
				{
					if (instance == null)
					{
						instance = new CertificateRegistry();
					}
				}
			}
			return instance;
		}
	}



	public static void Register(InboundSslCertificate cert)
	{
		// A null certificate or empty thumbprint is ignored without raising.
		if (cert == null
			|| string.IsNullOrEmpty(cert.Thumbprint))
		{
			return;
		}

		lock (syncRoot)
		{
			Instance.ProcAdd(cert.StoreName, cert.Thumbprint);
		}

	}

	/// <summary>
	/// Check whether a certificate has been exist.
	/// </summary>
	/// <returns></returns>
	public static bool IsThumbprintInstalled()
	{
		bool result = false;
		try
		{
			X509Store store = new X509Store("My", StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
			// Looks only in the local machine's personal store; any failure to open or search it
			// leaves the result false.
			X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, DefaultThumbprint, false);
			result |= (certs != null && certs.Count > 0);
			store.Close();
		}
		catch
		{
		}
		return result;
	}



	/// <summary>
	/// Add a certificate into the dictionary
	/// </summary>
	/// <param name="storeName"></param>
	/// <param name="certThumbprint"></param>
	private void ProcAdd(string storeName, string certThumbprint)
	{
		try
		{
			// A cached thumbprint is not looked up again, even when registered under another store
			// name.
			if (certCache.ContainsKey(certThumbprint))
			{
				return;
			}

			X509Certificate2Collection certs = null;
			if (!storeCache.ContainsKey(storeName))
			{
				X509Store store = new X509Store(storeName, OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadOnly);
				storeCache[storeName] = store;
			}

			certs = storeCache[storeName].Certificates.Find(X509FindType.FindByThumbprint
				, certThumbprint, false);

			if (certs == null || certs.Count == 0)
			{
				// This lands in the empty catch, so a missing certificate leaves the cache
				// unchanged and Register returns normally.
				throw new Exception("Certificate not found!");
			}

			certCache[certThumbprint] = certs[0];
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Get an X509 certificate by specified thumbprint.
	/// </summary>
	/// <param name="certThumbprint"></param>
	/// <returns></returns>
	public static X509Certificate GetCertificate(string certThumbprint)
	{
		lock (syncRoot)
		{
			return Instance.ProcGet(certThumbprint);
		}
	}



	/// <summary>
	/// Get an X509 certificate by specified thumbprint.
	/// </summary>
	/// <param name="certThumbprint"></param>
	/// <returns></returns>
	private X509Certificate ProcGet(string certThumbprint)
	{
		if (!certCache.ContainsKey(certThumbprint))
		{
			// Unregistered or unfound thumbprints give null rather than an exception.
			return null;
		}
		return certCache[certThumbprint];
	}


	private Dictionary<string, X509Store> storeCache = new Dictionary<string, X509Store>(StringComparer.InvariantCultureIgnoreCase);
	private Dictionary<string, X509Certificate> certCache = new Dictionary<string, X509Certificate>(StringComparer.InvariantCultureIgnoreCase);

	private static readonly object syncRoot = new object();
	private static CertificateRegistry instance = null;
	public static readonly string DefaultThumbprint = "3ecc3a65ef8c3df31cd81b3614fa9ed03697e871";


}
