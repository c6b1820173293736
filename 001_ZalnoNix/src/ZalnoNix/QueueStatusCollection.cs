/*
 * Fetches queue status records from the service over a ServerConnection and holds them for
 * enumeration and indexing. ExecuteQuery replaces the held list with the result of one query,
 * while GetCount asks only for the total and keeps nothing. Each request sends the filter as a
 * single JSON parameter and reads exactly one response, which releases the connection lock taken
 * by Send.
 */
using System.Collections;
using System.Collections.Generic;
using DravaZo.Cmdlet;
using DravaZo.Log;
using Newtonsoft.Json;

namespace ZalnoNix.Log
{
    public class QueueStatusCollection : IEnumerable<QueueStatus>
    {
        private ServerConnection _connection;
        private List<QueueStatus> _list = new List<QueueStatus>();

        public QueueStatusCollection(ServerConnection connection)
        {
            _connection = connection;
        }

        public void ExecuteQuery(QueueFilter filter)
        {
            Fetch(filter);
        }

        public int GetCount(QueueFilter filter)
        {
            string[] parameters = new string[] { JsonConvert.SerializeObject(filter) };
            CommandRequest request = new CommandRequest() { Command = CommandType.GetQueueStatusCount, Parameters = parameters };
            // Send keeps the connection locked, so ReadResponse must follow on the same path to
            // release it.
            _connection.Send(request);
            
            // A failed response throws before parsing; a body that is not an integer makes
            // int.Parse throw.
            return int.Parse(_connection.ReadResponse().ResponseBody);
        }

        private void Fetch(QueueFilter filter)
        {
            _list.Clear();
            // A count of zero or less leaves the list empty without contacting the server.
            if (filter.Count <= 0)
                return;

            string[] parameters = new string[] { JsonConvert.SerializeObject(filter) };
            CommandRequest request = new CommandRequest() { Command = CommandType.GetQueueStatusList, Parameters = parameters };
            _connection.Send(request);

            QueueStatus[] items = JsonConvert.DeserializeObject<QueueStatus[]>(_connection.ReadResponse().ResponseBody);

            for (int i = 0; i < items.Length; i++)
                _list.Add(items[i]);
        }

        #region Implementation of IEnumerable
        public IEnumerator<QueueStatus> GetEnumerator()
        {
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
        public QueueStatus this[int index]
        {
            get { return _list[index]; }
        }
        #endregion
    }
}
