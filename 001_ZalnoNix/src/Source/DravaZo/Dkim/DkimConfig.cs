/*
 * Holds one domain's DKIM signing settings. DkimConfigCollection turns these into JSON and back
 * through Newtonsoft.Json when it talks to the server. Domain can be assigned only once; every
 * other property is a plain read-write value with a default.
 */
using System;

using Newtonsoft.Json;

using DravaZo.Cmdlet;


namespace DravaZo.Dkim
{
	public class DkimConfig
	{
		#region Field

		private string mstrDomain = string.Empty;
		private bool mblnIsEnabled = true;
		private string mstrSelector = @"mail";
		private string mstrPrivateKey = @"";
		/// <summary>
		/// A comma-separated list of header names; by default From, Subject and Date are signed.
		/// </summary>
		private string mstrSignedHeader = @"From,Subject,Date";
		private bool mblnIsSignPartOfMessage;
		/// <summary>
		/// Sha256 by default; CanonAlgorithm and KeySize start at their enum and int default
		/// values.
		/// </summary>
		private DkimHashAlgorithm mintRsaHashAlgorithm = DkimHashAlgorithm.Sha256;
		private DkimCanonMethod mintCanonMethod;
		private int mintKeySize;
		private string mstrPublicKey = @"";

		#endregion

		#region Constructor

		public DkimConfig()
		{
		}

		#endregion

		#region Property

		public string Domain
		{
			get { return this.mstrDomain; }
			// Write-once: assigning while Domain already holds text throws ArgumentException, and
			// so does assigning null or empty text. A new instance starts empty, so its first
			// non-empty assignment succeeds and any later one throws.
			set { if (!string.IsNullOrEmpty(this.mstrDomain)) throw new ArgumentException(@"setting to non-empty mstrDomain is not allowed."); if (string.IsNullOrEmpty(value)) throw new ArgumentException(@"test"); this.mstrDomain = value; }
		}


		public bool IsEnabled
		{
			get { return this.mblnIsEnabled; }
			set { this.mblnIsEnabled = value; }
		}


		public string Selector
		{
			get { return this.mstrSelector; }
			set { this.mstrSelector = value; }
		}


		public string PrivateKey
		{
			get { return this.mstrPrivateKey; }
			set { this.mstrPrivateKey = value; }
		}


		public string SignedHeaders
		{
			get { return this.mstrSignedHeader; }
			set { this.mstrSignedHeader = value; }
		}


		public bool IsSignPartOfMessage
		{
			get { return this.mblnIsSignPartOfMessage; }
			set { this.mblnIsSignPartOfMessage = value; }
		}


		public DkimHashAlgorithm RsaHashAlgorithm
		{
			get { return this.mintRsaHashAlgorithm; }
			set { this.mintRsaHashAlgorithm = value; }
		}


		public DkimCanonMethod CanonAlgorithm
		{
			get { return this.mintCanonMethod; }
			set { this.mintCanonMethod = value; }
		}


		public int KeySize
		{
			get { return this.mintKeySize; }
			set { this.mintKeySize = value; }
		}


		public string PublicKey
		{
			get { return this.mstrPublicKey; }
			set { this.mstrPublicKey = value; }
		}

		#endregion
	}
}
