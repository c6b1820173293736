/*
 * Keeps a local list of DKIM domain settings in step with a server reached through a
 * ServerConnection. Each operation sends one CommandRequest and then reads one response, so each
 * Send is paired with the next ReadResponse. The response body is JSON that maps to DkimConfig.
 * ExecuteQuery replaces the whole list, while Create, Set and Delete change single entries,
 * matched by domain without regard to case. Get asks the server but leaves the list untouched.
 */
using System.Collections;
using System.Collections.Generic;

using Newtonsoft.Json;

using ZalnoNix;
using DravaZo.Cmdlet;


namespace DravaZo.Dkim
{
	public class DkimConfigCollection : IEnumerable<DkimConfig>
	{
		#region Field

		private ServerConnection _connection;
		/// <summary>
		/// Empty until ExecuteQuery or Create/Set fills it, so Count, the indexer and enumeration
		/// see nothing before then.
		/// </summary>
		private List<DkimConfig> _listDomainDkim = new List<DkimConfig>();

		#endregion

		#region Constructor

		public DkimConfigCollection(ServerConnection connection)
		{
			this._connection = connection;
		}

		#endregion

		#region Method

		public int ExecuteQuery()
		{
			this._ExecuteQuery();

			// Returns how many entries are now cached; for example, 3 if the server listed three
			// domains.
			return this._listDomainDkim.Count;
		}


		private void _ExecuteQuery()
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.GetDkimDomainList, Parameters = new string[] { } };

			this._connection.Send(request);
			string strResponseBody = this._connection.ReadResponse().ResponseBody;

			DkimConfig[] dkims = JsonConvert.DeserializeObject<DkimConfig[]>(strResponseBody);
			// Parsing runs before Clear, so a body that cannot be parsed throws and leaves the
			// previous entries in place.
			this._listDomainDkim.Clear();

			foreach (DkimConfig dkim in dkims)
			{
				this._listDomainDkim.Add(dkim);
			}
		}


		public DkimConfig Get(string domain)
		{
			return this._Get(domain);
		}


		private DkimConfig _Get(string strDomain)
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.GetDkimDomain, Parameters = new [] { strDomain } };

			this._connection.Send(request);
			string responseBody = this._connection.ReadResponse().ResponseBody;

			// The result is returned only and is not added to the cached list.
			return JsonConvert.DeserializeObject<DkimConfig>(responseBody);
		}


		public void Delete(DkimConfig dkim)
		{
			this.Delete(dkim.Domain);
		}


		public void Delete(string domain)
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.DeleteDkimDomain, Parameters = new [] { domain } };

			this._connection.Send(request);
			// Reads the reply and discards it so that the next command gets its own response. The
			// local entry is then removed whatever the reply's Success flag says.
			this._connection.ReadResponse();

			this._RemoveItem(domain);
		}


		public DkimConfig Create(DkimConfig dkim, bool use2048)
		{
			// The parameters are the settings as JSON followed by use2048 as the text "true" or
			// "false".
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.CreateDkimDomain, Parameters = new [] { JsonConvert.SerializeObject(dkim), use2048 ? @"true" : @"false" }
			                         	};

			this._connection.Send(request);
			string strResponseBody = this._connection.ReadResponse().ResponseBody;

			DkimConfig item = JsonConvert.DeserializeObject<DkimConfig>(strResponseBody);
			// The server's returned settings are cached, not the argument, so the list holds
			// whatever fields the server changed.
			this._AddOrUpdateItem(item);

			return item;
		}


		public DkimConfig Set(DkimConfig dkim)
		{
			// Sends both flags as "false".
			return this.Set(dkim, false, false);
		}


		public DkimConfig Set(DkimConfig dkim, bool useNewKey, bool use2048)
		{
			// The parameter order is the JSON settings, then useNewKey, then use2048, each flag as
			// "true" or "false".
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.SetDkimDomain,
			                         		Parameters = new[] { JsonConvert.SerializeObject(dkim), useNewKey ? @"true" : @"false", use2048 ? @"true" : @"false" }
			                         	};

			this._connection.Send(request);
			string strResponseBody = this._connection.ReadResponse().ResponseBody;

			DkimConfig item = JsonConvert.DeserializeObject<DkimConfig>(strResponseBody);
			this._AddOrUpdateItem(item);

			return item;
		}

		#region Inner Methods

		private int _Find(string domain)
		{
			for (int i = 0; i < this._listDomainDkim.Count; i++)
			{
				// The comparison ignores case, so "Example.com" and "example.com" match; the first
				// match wins.
				if (string.Compare(this._listDomainDkim[i].Domain, domain, true) == 0)
				{
					return i;
				}
			}

			return -1;
		}


		/// <summary>
		/// A match is replaced in place, which keeps one entry per domain and keeps the list order;
		/// otherwise the item is appended.
		/// </summary>
		private void _AddOrUpdateItem(DkimConfig item)
		{
			int index = this._Find(item.Domain);
			if (index == -1)
			{
				this._listDomainDkim.Add(item);
			}
			else
			{
				this._listDomainDkim[index] = item;
			}
		}

		/// <summary>
		/// Does nothing when the domain is not cached, for example when Delete runs before
		/// ExecuteQuery.
		/// </summary>
		private void _RemoveItem(string domain)
		{
			int index = this._Find(domain);
			if (index != -1)
			{
				this._listDomainDkim.RemoveAt(index);
			}
		}

		#endregion

		#endregion

		#region IEnumerable<DkimConfig> 成员

		/// <summary>
		/// Enumerates the live list, so Create, Set, Delete or ExecuteQuery during enumeration
		/// changes it underneath.
		/// </summary>
		public IEnumerator<DkimConfig> GetEnumerator()
		{
			return this._listDomainDkim.GetEnumerator();
		}


		IEnumerator IEnumerable.GetEnumerator()
		{
			return this._listDomainDkim.GetEnumerator();
		}

		#endregion

		#region Property

		public int Count
		{
			get { return this._listDomainDkim.Count; }
		}


		public DkimConfig this[int index]
		{
			get { return this._listDomainDkim[index]; }
		}

		#endregion
	}
}
