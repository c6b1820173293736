/*
 * Represents one inbound connector held on the server and drives it through a ServerConnection.
 * Instances come only from CreateFromStatus, which seeds them with a server status snapshot.
 * Start, Stop and Update each send one command and read the reply as InboundConnectorStatus JSON.
 * They copy its Config, Status and IsRunning back, so the object mirrors the server's view after
 * every call. Delete only sends the command and discards the reply, leaving the local fields
 * unchanged.
 */
using System.Net.Sockets;

using Newtonsoft.Json;

using ZalnoNix;
using DravaZo.Cmdlet;
using DravaZo.Statistic;
using DravaZo.Throttling;


namespace DravaZo.Inbound
{
	/// <summary>
	/// the controller of single SMTP inbound connection.
	/// </summary>
	public class ReceiveConnector
	{
		#region Field

		private ServerConnection _connection;
		private InboundConfig mintConfig;
		private bool mblnIsRunning;
		private string mstrStatus = string.Empty;

		#endregion

		#region Property

		public InboundConfig Config
		{
			get { return this.mintConfig; }
			set { this.mintConfig = value; }
		}


		public bool IsRunning
		{
			get { return this.mblnIsRunning; }
			// Private setters, so only the constructor and server replies change IsRunning and
			// Status.
			private set { this.mblnIsRunning = value; }
		}


		public string Status
		{
			get { return this.mstrStatus; }
			private set { this.mstrStatus = value; }
		}

		#endregion

		#region Method - Static

		/// <summary>
		/// The constructor is private, so inside the assembly a connector is obtained only through
		/// this factory from an existing status.
		/// </summary>
		internal static ReceiveConnector CreateFromStatus(ServerConnection connection, InboundConnectorStatus status)
		{
			return new ReceiveConnector(connection, status);
		}

		#endregion

		#region Constructor

		private ReceiveConnector(ServerConnection connection, InboundConnectorStatus status)
		{
			this._connection = connection;
			this.Config = status.Config;
			this.IsRunning = status.IsRunning;
			this.Status = status.Status;
		}

		#endregion

		#region Method

		public void Start()
		{
			// Identifies the connector by Config.Id, so Config must be set before calling.
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.StartReceiveConnector, Parameters = new [] { Config.Id }
			                         	};
			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;
			InboundConnectorStatus status = JsonConvert.DeserializeObject<InboundConnectorStatus>(strResponseBody);

			// The reply overwrites all three fields, including Config, with the server's values.
			this.Config = status.Config;
			this.Status = status.Status;
			this.IsRunning = status.IsRunning;
		}


		public void Stop()
		{
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.StopReceiveConnector, Parameters = new [] { Config.Id }
			                         	};
			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;
			InboundConnectorStatus status = JsonConvert.DeserializeObject<InboundConnectorStatus>(strResponseBody);

			this.Config = status.Config;
			this.Status = status.Status;
			this.IsRunning = status.IsRunning;
		}


		public void Update()
		{
			// Sends the whole local Config as JSON. The server's reply, not the local edits, then
			// becomes this object's state.
			CommandRequest request = new CommandRequest
			                         	{
			                         		Command = CommandType.SetReceiveConnector, Parameters = new []{JsonConvert.SerializeObject(this.Config)}
			                         	};

			this._connection.Send(request);

			string strResponseBody = this._connection.ReadResponse().ResponseBody;
			InboundConnectorStatus status = JsonConvert.DeserializeObject<InboundConnectorStatus>(strResponseBody);

			this.Config = status.Config;
			this.Status = status.Status;
			this.IsRunning = status.IsRunning;
		}


		public void Delete()
		{
			CommandRequest request = new CommandRequest
			                         	{ Command = CommandType.DeleteReceiveConnector, Parameters = new [] { Config.Id } };
			this._connection.Send(request);

			// The reply is read to keep request and response paired on the connection, but its
			// body and Success flag are ignored.
			this._connection.ReadResponse();
		}

		#endregion
	}
}
