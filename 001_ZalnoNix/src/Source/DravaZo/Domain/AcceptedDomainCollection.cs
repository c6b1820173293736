/*
 * Keeps a local list of accepted domains in step with a server reached through one
 * ServerConnection. Every operation builds a CommandRequest, sends it and reads exactly one
 * response; queries turn the response body from JSON into AcceptedDomain objects. ExecuteQuery
 * replaces the list wholesale, while Create, Set and Delete change the server first and then patch
 * the list, matching entries by domain name without regard to case. Get and GetDefaultDropFolder
 * only ask the server and leave the list untouched, so enumeration, Count and the indexer show
 * only what the last ExecuteQuery and later edits put there.
 */
using System.Collections;
using System.Collections.Generic;

using Newtonsoft.Json;

using ZalnoNix;
using DravaZo.Cmdlet;
using DravaZo.Domain;


namespace DravaZo.Domain
{
	public class AcceptedDomainCollection : IEnumerable<AcceptedDomain>
	{
		#region Field

		private ServerConnection _connection;
		/// <summary>
		/// Local cache; empty until ExecuteQuery, Create or Set runs.
		/// </summary>
		private List<AcceptedDomain> _accepetedDomains = new List<AcceptedDomain>();

		#endregion

		#region Constructor

		public AcceptedDomainCollection(ServerConnection connection)
		{
			this._connection = connection;
		}

		#endregion

		#region Method

		public int ExecuteQuery()
		{
			this._ExecuteQuery();
			return this._accepetedDomains.Count;
		}


		/// <summary>
		/// the default DropFolder of the whole Smtp server
		/// </summary>
		/// <returns></returns>
		public string GetDefaultDropFolder()
		{
			CommandRequest request = new CommandRequest { Command = CommandType.GetDefaultDropFolder, Parameters = new string[] { } };

			this._connection.Send(request);
			// Returns the response body as it is, with no JSON parsing.
			return this._connection.ReadResponse().ResponseBody;
		}


		private void _ExecuteQuery()
		{
			CommandRequest request = new CommandRequest { Command = CommandType.GetAcceptedDomainList, Parameters = new string[] { } };

			this._connection.Send(request);
			string responseBody = this._connection.ReadResponse().ResponseBody;

			// Parsing happens before Clear, so a body that fails to parse throws and leaves the
			// previous cache in place; a body that parses to null gets past Clear and then makes
			// the foreach throw, leaving the cache empty.
			AcceptedDomain[] domains = JsonConvert.DeserializeObject<AcceptedDomain[]>(responseBody);
			this._accepetedDomains.Clear();

			foreach (AcceptedDomain domain in domains)
			{
				this._accepetedDomains.Add(domain);
			}
		}


		public AcceptedDomain Get(string domain)
		{
			return this._Get(domain);
		}


		private AcceptedDomain _Get(string strDomain)
		{
			CommandRequest request = new CommandRequest { Command = CommandType.GetAcceptedDomain, Parameters = new [] { strDomain } };

			this._connection.Send(request);
			string responseBody = this._connection.ReadResponse().ResponseBody;

			return JsonConvert.DeserializeObject<AcceptedDomain>(responseBody);
		}


		public void Delete(AcceptedDomain domain)
		{
			this.Delete(domain.Domain);
		}


		public void Delete(string domain)
		{
			CommandRequest request = new CommandRequest { Command = CommandType.DeleteAcceptedDomain, Parameters = new [] { domain } };

			this._connection.Send(request);
			// The reply is read even though its body is unused, keeping each Send paired with one
			// ReadResponse; the cache is touched only after it returns.
			this._connection.ReadResponse();

			this._RemoveItem(domain);
		}


		public void Create(AcceptedDomain domain)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.CreateAcceptedDomain, Parameters = new[] { JsonConvert.SerializeObject(domain) }
			                         	};

			this._connection.Send(request);
            this._connection.ReadResponse();

			// Stores the caller's object itself, so later changes to it show up when the
			// collection is enumerated.
			this._AddOrUpdateItem(domain);
		}


		/// <summary>
		/// 覆盖数据
		/// </summary>
		/// <param name="domain"></param>
		public void Set(AcceptedDomain domain)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.SetAcceptedDomain, Parameters = new [] { JsonConvert.SerializeObject(domain) }
			                         	};

			this._connection.Send(request);
            this._connection.ReadResponse();

			this._AddOrUpdateItem(domain);
		}

		#region Inner Methods

		private int _Find(string domain)
		{
			for (int i = 0; i < this._accepetedDomains.Count; i++)
			{
				// Case-insensitive match: a cached "Example.com" is found by "example.com", so
				// such names update one entry instead of adding a second.
				if (string.Compare(this._accepetedDomains[i].Domain, domain, true) == 0)
				{
					return i;
				}
			}

			return -1;
		}


		private void _AddOrUpdateItem(AcceptedDomain item)
		{
			int index = this._Find(item.Domain);
			if (index == -1)
			{
				this._accepetedDomains.Add(item);
			}
			else
			{
				this._accepetedDomains[index] = item;
			}
		}


		private void _RemoveItem(string domain)
		{
			int index = this._Find(domain);

			if (index != -1)
			{
				this._accepetedDomains.RemoveAt(index);
			}
		}

		#endregion

		#endregion

		#region IEnumerable<AcceptedDomain> 成员

		public IEnumerator<AcceptedDomain> GetEnumerator()
		{
			return this._accepetedDomains.GetEnumerator();
		}


		IEnumerator IEnumerable.GetEnumerator()
		{
			return this._accepetedDomains.GetEnumerator();
		}

		#endregion

		#region Property

		public int Count
		{
			get { return this._accepetedDomains.Count; }
		}


		public AcceptedDomain this[int index]
		{
			get { return this._accepetedDomains[index]; }
		}

		#endregion
	}
}
