/*
 * Holds a connection count and its maximum for one identifier; the properties are plain fields
 * with no checks, so nothing here keeps Connections at or below MaxConnections.
 */
namespace DravaZo.Throttling
{
    public class CoConnection
    {
        string _identifer = string.Empty;
        /// <summary>
        /// Begins at zero, because the constructor sets only the identifier and the maximum.
        /// </summary>
        int _connections = 0;
        int _maxConnections = 0;

        public CoConnection(string identifer, int max)
        {
            Identifier = identifer;
            MaxConnections = max;
        }

        public string Identifier
        {
            get { return _identifer; }
            set { _identifer = value; }
        }

        public int Connections
        {
            get { return _connections; }
            set { _connections = value; }
        }

        public int MaxConnections
        {
            get { return _maxConnections; }
            set { _maxConnections = value; }
        }
    }
}
