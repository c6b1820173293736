/*
 * Keeps a local cached list of routing rules that mirrors a server reached through a
 * ServerConnection. Each operation sends a CommandRequest, reads the response and then updates the
 * cache. ExecuteQuery replaces the whole cache with the server's list. Create, Set and Delete
 * patch single entries by id, while Get reads one rule without touching the cache. Count, the
 * indexer and enumeration read only the cache, so it stays empty until ExecuteQuery, Create or Set
 * has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DravaZo.Cmdlet;
using DravaZo.Routing;
using Newtonsoft.Json;

namespace ZalnoNix.Routing
{
    public class RoutingRuleCollection : IEnumerable<RoutingRule>
    {
        /// <summary>
        /// Every command sends its request and then reads its response on this shared connection,
        /// so each Send must stay paired with the ReadResponse that follows it.
        /// </summary>
        private ServerConnection _connection;
        private List<RoutingRule> _list = new List<RoutingRule>();

        /// <summary>
        /// Initializes new routing rule collection with specified connection
        /// </summary>
        /// <param name="connection">Initialized connection</param>
        public RoutingRuleCollection(ServerConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Queries DravaZo for routing rule
        /// </summary>
        public int ExecuteQuery()
        {
            Fetch();
            return _list.Count;
        }

        private void Fetch()
        {
            CommandRequest request = new CommandRequest() { Command = CommandType.GetRoutingRuleList, Parameters = new string[0] };
            _connection.Send(request);

            // The response body is parsed as a JSON array of rules.
            RoutingRule[] rules = JsonConvert.DeserializeObject<RoutingRule[]>(_connection.ReadResponse().ResponseBody);

            // Clearing before refilling makes the cache an exact copy of the latest server list
            // rather than a merge with earlier entries.
            _list.Clear();
            foreach (RoutingRule rule in rules)
                _list.Add(rule);
        }

        public RoutingRule Get(string ruleId)
        {
            return GetCore(ruleId);
        }

        private RoutingRule GetCore(string ruleId)
        {
            CommandRequest request = new CommandRequest() { Command = CommandType.GetRoutingRule, Parameters = new string[] { ruleId } };
            _connection.Send(request);

            // Reads from the server only, so the cached list is neither checked nor updated.
            return JsonConvert.DeserializeObject<RoutingRule>(_connection.ReadResponse().ResponseBody);
        }

        public void Delete(string ruleId)
        {
            CommandRequest request = new CommandRequest() { Command = CommandType.DeleteRoutingRule, Parameters = new string[] { ruleId } };
            _connection.Send(request);

            _connection.ReadResponse();
            RemoveFromList(ruleId);
        }

        public RoutingRule Create(RoutingRule rule)
        {
            // A rule with no id gets a new GUID string before it is serialized. The id sent to the
            // server then matches the one cached, and the caller's own object is changed.
            if (String.IsNullOrEmpty(rule.Id))
                rule.Id = Guid.NewGuid().ToString();

            string[] parameters = new string[] { JsonConvert.SerializeObject(rule) };
            CommandRequest request = new CommandRequest() { Command = CommandType.CreateRoutingRule, Parameters = parameters };
            _connection.Send(request);

            _connection.ReadResponse();

            AddToList(rule);
            return rule;
        }

        public void Set(RoutingRule rule)
        {
            string[] parameters = new string[] { JsonConvert.SerializeObject(rule) };
            CommandRequest request = new CommandRequest() { Command = CommandType.SetRoutingRule, Parameters = parameters };
            _connection.Send(request);

            _connection.ReadResponse();
            // Acts as an upsert on the cache, so a rule that was never fetched is appended.
            AddToList(rule);
        }

        private int GetIndexOf(string ruleId)
        {
            for (int i = 0; i < _list.Count; i++)
                if (String.Compare(_list[i].Id, ruleId, true) == 0)
                    return i;

            return -1;
        }

        private void AddToList(RoutingRule rule)
        {
            int index = GetIndexOf(rule.Id);

            if (index == -1) {
                _list.Add(rule);
                return;
            }

            // Replaces the rule in place, keeping its position in the list.
            _list[index] = rule;            
        }

        private void RemoveFromList(string ruleId)
        {
            int index = GetIndexOf(ruleId);
            // An id that is not in the cache is ignored.
            if (index != -1)
                _list.RemoveAt(index);
        }

        #region Implementation of IEnumerable
        public IEnumerator<RoutingRule> GetEnumerator()
        {
            // Enumerates only the cache and makes no server call.
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Gets total number of items
        /// </summary>
        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Gets item at specified index
        /// </summary>
        public RoutingRule this[int index]
        {
            get { return _list[index]; }
        }
        #endregion
    }
}
