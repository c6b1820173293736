/*
 * Holds the settings of one domain whose mail the Smtp service accepts, as a plain object
 * serialized to and from JSON when sent to or read from the server. The domain name can be
 * assigned only once, while the flags and user lists can be set freely. Two read-only aliases
 * expose the same arrays under other names but are kept out of the JSON.
 */
using System;

using Newtonsoft.Json;

using DravaZo.Cmdlet;
using DravaZo.Domain;


namespace DravaZo.Domain
{
	/// <summary>
	/// A accepted domain means the message of that domain can be accepted by the Smtp service.
	/// </summary>
	public class AcceptedDomain
	{
		#region Field

		/// <summary>
		/// Starts empty so that the first assignment to Domain passes the write-once check in its
		/// setter.
		/// </summary>
		private string mstrDomain = string.Empty;
		/// <summary>
		/// New domains are enabled unless told otherwise; the arrays below start null, not empty.
		/// </summary>
		private bool mblnIsEnabled = true;
		private bool mblnRewriteSender;
		private string mstrNewSenderForRemoteUser = string.Empty;
		private string[] mstrUsers;
		private string[] mstrRemoteUsers;
		private string mstrDropFolder;
		private string[] mstrAcceptUsers;
		private string[] mstrRejectUsers;
		private bool mblnAcceptOthers;
		private bool mblnRejectAllUsers;

		#endregion

		#region Constructor

		public AcceptedDomain()
		{
		}

		#endregion

		#region Property

		public string Domain
		{
			get { return this.mstrDomain; }
			// Write-once: because the field starts empty, the first non-empty value is stored and
			// any later set throws, e.g. setting "a.com" and then "b.com" fails on the second. A
			// null or empty value also throws, so the field never returns to empty.
			set { if (!string.IsNullOrEmpty(this.mstrDomain)) throw new ArgumentException(@"setting to non-empty mstrDomain is not allowed."); if (string.IsNullOrEmpty(value)) throw new ArgumentException(@"test"); this.mstrDomain = value; }
		}


		public bool IsEnabled
		{
			get { return this.mblnIsEnabled; }
			set { this.mblnIsEnabled = value; }
		}


		public bool RewriteSender
		{
			get { return this.mblnRewriteSender; }
			set { this.mblnRewriteSender = value; }
		}


		public string NewSenderForRemoteUser
		{
			get { return this.mstrNewSenderForRemoteUser; }
			set { this.mstrNewSenderForRemoteUser = value; }
		}


		public string[] Users
		{
			get { return this.mstrUsers; }
			set { this.mstrUsers = value; }
		}


		public string[] RemoteUsers
		{
			get { return this.mstrRemoteUsers; }
			set { this.mstrRemoteUsers = value; }
		}


		public string DropFolder
		{
			get { return this.mstrDropFolder; }
			set { this.mstrDropFolder = value; }
		}


		public string[] AcceptUsers
		{
			get { return this.mstrAcceptUsers; }
			set { this.mstrAcceptUsers = value; }
		}


		public string[] RejectUsers
		{
			get { return this.mstrRejectUsers; }
			set { this.mstrRejectUsers = value; }
		}


		public bool AcceptOthers
		{
			get { return this.mblnAcceptOthers; }
			set { this.mblnAcceptOthers = value; }
		}


		public bool RejectAllUsers
		{
			get { return this.mblnRejectAllUsers; }
			set { this.mblnRejectAllUsers = value; }
		}


		/// <summary>
		/// Alias of Users over the same array; JsonIgnore keeps it out of serialized requests so
		/// the list travels only once, as Users.
		/// </summary>
		[JsonIgnore]
		public string[] LocalUsers
		{
			get { return this.mstrUsers; }
		}


		[JsonIgnore]
		public string[] RejectedUsers
		{
			get { return this.mstrRejectUsers; }
		}

		#endregion
	}
}
