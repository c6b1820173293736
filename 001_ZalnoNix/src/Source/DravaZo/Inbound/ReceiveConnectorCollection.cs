/*
 * Manages receive connectors on a server through one ServerConnection and keeps a local list of
 * them. Each method sends one CommandRequest naming a command and its string parameters, then
 * reads one response whose body, when used, is JSON. Connector replies arrive as
 * InboundConnectorStatus and are turned into ReceiveConnector objects by
 * ReceiveConnector.CreateFromStatus, which is handed the same connection. ExecuteQuery rebuilds
 * the list; Create, Set and Delete change the server and then patch the list by connector id,
 * compared without regard to case. Statistics, live connections, message rates, conversation and
 * aborts go straight to the server and leave the list alone.
 */
using System.Collections;
using System.Collections.Generic;

using Newtonsoft.Json;

using ZalnoNix;
using DravaZo.Cmdlet;
using DravaZo.Statistic;
using DravaZo.Throttling;


namespace DravaZo.Inbound
{
	public class ReceiveConnectorCollection : IEnumerable<ReceiveConnector>
	{
		#region Field

		private ServerConnection _connection;
		/// <summary>
		/// Cache behind enumeration, Count, the indexer and ToArray; empty until ExecuteQuery,
		/// Create or Set fills it.
		/// </summary>
		private List<ReceiveConnector> _inboundConnectors = new List<ReceiveConnector>();

		#endregion

		#region Constructor

		public ReceiveConnectorCollection(ServerConnection connection)
		{
			this._connection = connection;
		}

		#endregion

		#region Method

		public int ExecuteQuery()
		{
			this._ExecuteQuery();

			return this._inboundConnectors.Count;
		}


		public ReceiveConnector Get(string connectorId)
		{
			// Builds a fresh connector from the server on every call and neither reads nor updates
			// the cache.
			return this._Get(connectorId);
		}


		public InStatistic GetStatistic(string connectorId)
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.GetReceiveConnectorStatistic, Parameters = new [] { connectorId } };
			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;

			// Returns a new statistics object parsed from the reply; nothing here is cached, so
			// each call asks the server again.
			return JsonConvert.DeserializeObject<InStatistic>(strResponseBody);
		}


		public void ResetStatistic(string connectorId)
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.ResetReceiveConnectorStatistic, Parameters = new [] { connectorId } };
			this._connection.Send(request);

			// The reply is read and dropped so that the next request's ReadResponse gets its own
			// reply.
			this._connection.ReadResponse();
		}


		public CoConnection[] GetConnections(string connectorId)
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.GetReceiveConnectorConnections, Parameters = new [] { connectorId } };
			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;

			return JsonConvert.DeserializeObject<CoConnection[]>(strResponseBody);
		}


		/// <summary>
		/// The per-IP and per-user rate methods differ only in the command sent; both parse the
		/// body into an array of RateCounter.
		/// </summary>
		public RateCounter[] GetIPMessageRate(string connectorId)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.GetReceiveConnectorIPMessageRate, Parameters = new [] { connectorId }
			                         	};
			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;

			return JsonConvert.DeserializeObject<RateCounter[]>(strResponseBody);
		}


		public RateCounter[] GetUserMessageRate(string connectorId)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.GetReceiveConnectorUserMessageRate, Parameters = new [] { connectorId }
			                         	};
			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;

			return JsonConvert.DeserializeObject<RateCounter[]>(strResponseBody);
		}


		/// <summary>
		/// Parameters go in the order connector id, then remote IP; the server's reply is read but
		/// not returned.
		/// </summary>
		public void AbortConnection(string connectorId, string remoteIp)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.AbortReceiveConnectorConnection, Parameters = new [] { connectorId, remoteIp }
			                         	};
			this._connection.Send(request);

			this._connection.ReadResponse();
		}


		public void AbortAllConnections(string connectorId)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.AbortReceiveConnectorAllConnections, Parameters = new [] { connectorId }
			                         	};

			this._connection.Send(request);

			this._connection.ReadResponse();
		}


		public string[] GetConversation(string connectorId)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.GetReceiveConnectorConversation, Parameters = new [] { connectorId }
			                         	};

			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;
			// The reply is a JSON array of strings, returned as parsed.
			return JsonConvert.DeserializeObject<string[]>(strResponseBody);
		}

		#region Inner Methods

		private ReceiveConnector _Get(string strId)
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.GetReceiveConnector, Parameters = new [] { strId } };

			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;
			InboundConnectorStatus status = JsonConvert.DeserializeObject<InboundConnectorStatus>(strResponseBody);

			// The connector is built with this collection's connection, so both send over the same
			// ServerConnection.
			return ReceiveConnector.CreateFromStatus(this._connection, status);
		}


		public void Delete(ReceiveConnector connector)
		{
			// Delete(string) already drops the cached entry, so the following _RemoveItem finds
			// index -1 and leaves the list as it is.
			this.Delete(connector.Config.Id);
            this._RemoveItem(connector.Config.Id);
		}
		public void Delete(string connectorId)
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.DeleteReceiveConnector, Parameters = new [] { connectorId } };

			this._connection.Send(request);

			this._connection.ReadResponse();
            // Removal happens only after the reply is read; an id not in the cache is still sent
            // to the server, and the list stays unchanged.
            this._RemoveItem(connectorId);
		}

		public ReceiveConnector Create(InboundConfig inboundConfig)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.CreateReceiveConnector, Parameters = new [] { JsonConvert.SerializeObject(inboundConfig) }
			                         	};

			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;
			InboundConnectorStatus status = JsonConvert.DeserializeObject<InboundConnectorStatus>(strResponseBody);

			// The connector that is cached and returned is built from the server's reply, not from
			// inboundConfig, so it holds whatever the server reports back.
			ReceiveConnector connector = ReceiveConnector.CreateFromStatus(this._connection, status);
			this._AddOrUpdateItem(connector);

			return connector;
		}


		public ReceiveConnector Set(InboundConfig inboundConfig)
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.SetReceiveConnector, Parameters = new [] { JsonConvert.SerializeObject(inboundConfig)}
			                         	};

			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;
			InboundConnectorStatus status = JsonConvert.DeserializeObject<InboundConnectorStatus>(strResponseBody);

			ReceiveConnector connector = ReceiveConnector.CreateFromStatus(this._connection, status);
			// Set also adds the connector when its id is not cached yet, e.g. when ExecuteQuery
			// was never run.
			this._AddOrUpdateItem(connector);

			return connector;
		}


		private void _ExecuteQuery()
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.GetReceiveConnectorList, Parameters = new string[] { }
			                         	};
			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;
			// Parsing comes before Clear, so a reply that fails to parse throws with the old list
			// kept; a reply that parses to null passes Clear and then throws in the foreach,
			// leaving the list empty.
			InboundConnectorStatus[] statuses = JsonConvert.DeserializeObject<InboundConnectorStatus[]>(strResponseBody);

			this._inboundConnectors.Clear();
			foreach (InboundConnectorStatus status in statuses)
			{
				ReceiveConnector connector = ReceiveConnector.CreateFromStatus(this._connection, status);
				this._inboundConnectors.Add(connector);
			}
		}


		private int _Find(string strId)
		{
			for (int i = 0; i < this._inboundConnectors.Count; i++)
			{
				// Case-insensitive id match, so "Default" and "default" refer to one cached entry.
				if (string.Compare(this._inboundConnectors[i].Config.Id, strId, true) == 0)
				{
					return i;
				}
			}

			return -1;
		}


		private void _AddOrUpdateItem(ReceiveConnector item)
		{
			int index = this._Find(item.Config.Id);
			if (index == -1)
			{
				this._inboundConnectors.Add(item);
			}
			else
			{
				// Replaces in place, keeping the connector's position in the list.
				this._inboundConnectors[index] = item;
			}
		}


		private void _RemoveItem(string id)
		{
			int index = this._Find(id);

			if (index != -1)
			{
				this._inboundConnectors.RemoveAt(index);
			}
		}

		#endregion

		#endregion

		#region IEnumerable<ReceiveConnector> 成员

		public IEnumerator<ReceiveConnector> GetEnumerator()
		{
			return this._inboundConnectors.GetEnumerator();
		}


		IEnumerator IEnumerable.GetEnumerator()
		{
			return this._inboundConnectors.GetEnumerator();
		}

		#endregion

		#region Property

		public int Count
		{
			get { return this._inboundConnectors.Count; }
		}


		public ReceiveConnector this[int index]
		{
			// Throws ArgumentOutOfRangeException for an index outside 0..Count-1, as List<T> does.
			get { return this._inboundConnectors[index]; }
		}

        /// <summary>
        /// Returns a new array on each call; it holds the same connector objects, so changing the
        /// array leaves the cache as it is.
        /// </summary>
        public ReceiveConnector[] ToArray()
		{
			return this._inboundConnectors.ToArray();
		}

		#endregion
	}
}
