/*
 * Holds a connection count for one identifier together with its limit, as plain settable values;
 * nothing here changes Connections or compares it with MaxConnections.
 */
namespace DravaZo.Throttling
{
    public class CoConnection
    {
        string _identifier = string.Empty;
        /// <summary>
        /// Starts at zero because the constructor sets only the identifier and limit.
        /// </summary>
        int _connections;
        int _maxConnection;

        public CoConnection(string identifer, int max)
        {
            this.Identifier = identifer;
            this.MaxConnections = max;
        }

        public string Identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        public int Connections
        {
            get { return _connections; }
            set { _connections = value; }
        }

        public int MaxConnections
        {
            get { return _maxConnection; }
            set { _maxConnection = value; }
        }
    }
}
