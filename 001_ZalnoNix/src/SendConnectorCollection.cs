/*
 * Keeps a local list of send connectors and talks to a server over one ServerConnection to read,
 * create, change and delete them. Each public operation builds a CommandRequest with a command
 * type and string parameters, sends it, then reads one response and parses its body as JSON.
 * ExecuteQuery replaces the cached list wholesale, while Create, Set and Delete update it by
 * connector id after the server replies. Count, the indexer and enumeration read only this cache,
 * so they stay empty until ExecuteQuery, Create or Set has run; Get and the statistic methods
 * never touch it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Newtonsoft.Json;

using Cmdlet = DravaZo.Cmdlet;
using OutStatistic = DravaZo.Statistic.OutStatistic;
using CoConnection = DravaZo.Throttling.CoConnection;
using RateCounter = DravaZo.Throttling.RateCounter;

namespace DravaZo.Outbound
{
    /// <summary>
    /// Represents send connector collection.
    /// </summary>
    public class SendConnectorCollection : IEnumerable<SendConnector>
    {
        /// <summary>
        /// Instantiates new instance of <see cref="SendConnectorCollection" />.
        /// </summary>
        /// <param name="connection">Server stream.</param>
        public SendConnectorCollection(ZalnoNix.ServerConnection connection) {
            // The same connection carries every request from this collection and is also handed to
            // each SendConnector built by FromStatus.
            this.connection = connection;
        }

        /// <summary>
        /// Execute query.
        /// </summary>
        /// <returns>Count of results.</returns>
        public int ExecuteQuery() {
            // The returned count is that of the list just reloaded from the server, so it matches
            // Count until a later Create, Set or Delete changes the cache.
            this.LoadConnectors();
            return this.connectors.Count;
        }

        /// <summary>
        /// Get send connector.
        /// </summary>
        /// <param name="connectorId">Id of connector.</param>
        public SendConnector Get(string connectorId) {
            // The connector is fetched fresh from the server and is not stored in the local list,
            // so enumerating afterwards won't show it unless it was already loaded.
            return this.GetConnector(connectorId);
        }

        /// <summary>
        /// Get statistics for connector.
        /// </summary>
        /// <param name="connectorId">Connector Id.</param>
        /// <returns>Connector statistic.</returns>
        public OutStatistic GetStatistic(string connectorId) {
            // Every statistic and diagnostic query below uses the same shape: one parameter
            // holding the connector id, then the response body is parsed into the expected type.
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorStatistic;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            return JsonConvert.DeserializeObject<OutStatistic>(this.connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Reset connector statistic.
        /// </summary>
        /// <param name="connectorId">Connector id.</param>
        public void ResetStatistic(string connectorId) {
            var request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.ResetSendConnectorStatistic;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            // The reply is read and discarded so that this Send is matched by its own
            // ReadResponse, leaving the next command to read its own reply.
            this.connection.ReadResponse();
        }

        /// <summary>
        /// Get server connection list.
        /// </summary>
        /// <param name="connectorId">Connector Id.</param>
        /// <returns>Server connections pool.</returns>
        public CoConnection[] GetServerConnections(string connectorId) {
            var request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorServerConnections;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            // The body is expected to be a JSON array; JSON null would give a null array instead
            // of an empty one.
            return JsonConvert.DeserializeObject<CoConnection[]>(this.connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Get domain connection list.
        /// </summary>
        /// <param name="connectorId">Connector Id.</param>
        /// <returns>Domain connections pool.</returns>
        public CoConnection[] GetDomainConnections(string connectorId) {
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorDomainConnections;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            return JsonConvert.DeserializeObject<CoConnection[]>(this.connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Get server connection rate.
        /// </summary>
        /// <param name="connectorId">Connector Id.</param>
        /// <returns>Server connection rate pool.</returns>
        public RateCounter[] GetServerConnectionRate(string connectorId) {
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorServerConnectionRate;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            return JsonConvert.DeserializeObject<RateCounter[]>(this.connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Get domain connection rate.
        /// </summary>
        /// <param name="connectorId">Connector Id.</param>
        /// <returns>Domain connection rate pool.</returns>
        public RateCounter[] GetDomainConnectionRate(string connectorId) {
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorDomainConnectionRate;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            return JsonConvert.DeserializeObject<RateCounter[]>(this.connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Get server message rate.
        /// </summary>
        /// <param name="connectorId">Connector Id.</param>
        /// <returns>Server message rate pool.</returns>
        public RateCounter[] GetServerMessageRate(string connectorId) {
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorServerMessageRate;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            return JsonConvert.DeserializeObject<RateCounter[]>(this.connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Get domain message rate.
        /// </summary>
        /// <param name="connectorId">Connector Id.</param>
        /// <returns>Domain message rate pool.</returns>
        public RateCounter[] GetDomainMessageRate(string connectorId) {
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorDomainMessageRate;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            return JsonConvert.DeserializeObject<RateCounter[]>(this.connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Get conversation.
        /// </summary>
        /// <param name="connectorId">Connector Id.</param>
        /// <returns>Conversation</returns>
        public string[] GetConversation(string connectorId) {
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorConversation;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            return JsonConvert.DeserializeObject<string[]>(this.connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Shared by Get; issues GetSendConnector and turns the returned status into a live
        /// SendConnector bound to this connection.
        /// </summary>
        private SendConnector GetConnector(string connectorId) {
            var request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnector;
            request.Parameters = new string[] { connectorId };

            this.connection.Send(request);
            OutboundConnectorStatus connector =
                JsonConvert.DeserializeObject<OutboundConnectorStatus>(this.connection.ReadResponse().ResponseBody);
            // FromStatus pairs the parsed status with the connection so the resulting connector
            // can issue its own commands.
            return SendConnector.FromStatus(this.connection, connector);
        }

        /// <summary>
        /// Deletes connector from configuration.
        /// </summary>
        /// <param name="connector">Send connector.</param>
        public void Delete(SendConnector connector) {
            // Only Config.Id is used, so a stale SendConnector object still deletes by its id; a
            // null connector throws NullReferenceException here.
            this.Delete(connector.Config.Id);
        }

        /// <summary>
        /// Deletes connector from configuration.
        /// </summary>
        /// <param name="connectorId">Send connector id.</param>
        public void Delete(string connectorId) {
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.DeleteSendConnector;
            request.Parameters = new string[] { connectorId };
            this.connection.Send(request);
            this.connection.ReadResponse();
            // The cached entry is removed only after ReadResponse returns, so if that read throws,
            // the local list still holds the connector.
            this.RemoveById(connectorId);
        }

        /// <summary>
        /// Create new send connector. 
        /// </summary>
        /// <param name="outboundConfig">Connector configuration.</param>
        /// <returns>Send connector instance.</returns>
        public SendConnector Create(OutboundConfig outboundConfig) {
            // The whole configuration travels as one serialized JSON string in the single
            // parameter slot; the server's reply, not this object, becomes the cached state.
            string[] parameters = new string[] { JsonConvert.SerializeObject(outboundConfig) };
            var request = new Cmdlet.CommandRequest() {
                Command = Cmdlet.CommandType.CreateSendConnector,
                Parameters = parameters
            };

            this.connection.Send(request);
            var connector = JsonConvert.DeserializeObject<OutboundConnectorStatus>(this.connection.ReadResponse().ResponseBody);
            SendConnector smtpConnector = SendConnector.FromStatus(this.connection, connector);
            // Adding by id means a create that returns an id already cached replaces that entry
            // instead of duplicating it.
            this.AddOrReplace(smtpConnector);
            return smtpConnector;
        }

        /// <summary>
        /// Update send connector configuration.
        /// </summary>
        /// <param name="outboundConfig">Config properties.</param>
        /// <returns>Send connector.</returns>
        public SendConnector Set(OutboundConfig outboundConfig) {
            string[] parameters = new string[] { JsonConvert.SerializeObject(outboundConfig) };
            var request = new Cmdlet.CommandRequest() {
                Command = Cmdlet.CommandType.SetSendConnector,
                Parameters = parameters
            };

            this.connection.Send(request);
            var connector = JsonConvert.DeserializeObject<OutboundConnectorStatus>(this.connection.ReadResponse().ResponseBody);

            SendConnector smtpConnector = SendConnector.FromStatus(this.connection, connector);
            // Same flow as Create; if ExecuteQuery was never run the updated connector is appended
            // to an otherwise empty cache.
            this.AddOrReplace(smtpConnector);
            return smtpConnector;
        }

        private void LoadConnectors() {
            var request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.GetSendConnectorList;
            // An empty array rather than null is sent, since this command takes no arguments.
            request.Parameters = new string[0];

            this.connection.Send(request);
            OutboundConnectorStatus[] connectors =
                JsonConvert.DeserializeObject<OutboundConnectorStatus[]>(this.connection.ReadResponse().ResponseBody);

            // Clearing happens only after the reply is parsed, so a failed read or parse leaves
            // the previous list untouched.
            this.connectors.Clear();

            // Entries are added in the server's order with plain Add, so ids are not checked for
            // duplicates during a full reload.
            foreach (OutboundConnectorStatus connector in connectors) {
                SendConnector smtpConnector = SendConnector.FromStatus(this.connection, connector);
                this.connectors.Add(smtpConnector);
            }
        }

        /// <summary>
        /// Linear, case-insensitive search over cached ids, returning the first match: with ids
        /// "Out1" and "Smart", searching "OUT1" gives 0 and "X" gives -1.
        /// </summary>
        private int IndexOf(string connectorId) {
            for (int i = 0; i < this.connectors.Count; i++) {
                // string.Compare with ignoreCase true uses the current culture's rules, so
                // matching can differ between cultures for some characters.
                if (string.Compare(this.connectors[i].Config.Id, connectorId, true) == 0) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Keeps at most one cached entry per id as long as ids came in through this method: if
        /// "Out1" sits at index 2, a new "out1" connector overwrites index 2 and Count stays the
        /// same.
        /// </summary>
        private void AddOrReplace(SendConnector connector) {
            int index = this.IndexOf(connector.Config.Id);

            if (index == -1) {
                this.connectors.Add(connector);
            }
            else {
                this.connectors[index] = connector;
            }
        }

        /// <summary>
        /// An id that is not cached is ignored, so deleting a connector that was never loaded still
        /// succeeds.
        /// </summary>
        private void RemoveById(string connectorId) {
            int index = this.IndexOf(connectorId);

            if (index != -1) {
                this.connectors.RemoveAt(index);
            }
        }

        /// <summary>
        /// Gets an enumerator that iterates over send connector collection.
        /// </summary>
        /// <returns>Enumerator</returns>
        public IEnumerator<SendConnector> GetEnumerator() {
            // This is the List enumerator, so calling Create, Set, Delete or ExecuteQuery while a
            // foreach is running makes the next MoveNext throw InvalidOperationException.
            return this.connectors.GetEnumerator();
        }

        /// <summary>
        /// The non-generic form hands out the same list enumerator, so both kinds of foreach see
        /// identical contents.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            return this.connectors.GetEnumerator();
        }

        /// <summary>
        /// Gets connector count.
        /// </summary>
        public int Count {
            // Counts cached connectors only and sends no request to the server.
            get { return this.connectors.Count; }
        }

        /// <summary>
        /// Gets send connector at specified index.
        /// </summary>
        public SendConnector this[int index] {
            // Indexes into the cached list; an index outside 0 to Count minus 1 throws
            // ArgumentOutOfRangeException.
            get { return this.connectors[index]; }
        }

        private ZalnoNix.ServerConnection connection;
        /// <summary>
        /// The cache starts empty and is changed only by LoadConnectors, AddOrReplace and
        /// RemoveById.
        /// </summary>
        private List<SendConnector> connectors = new List<SendConnector>();
    }
}
