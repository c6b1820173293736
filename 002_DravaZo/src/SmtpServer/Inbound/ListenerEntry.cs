using System.Net.Sockets;

/// <summary>
/// A listener of an inbound connector and whether its connections start with implicit SSL.
/// </summary>
internal class ListenerEntry
{
    public TcpListener _Listener;
    public bool _UseSSL;

    public ListenerEntry(TcpListener listener, bool useSsl)
    {
        _Listener = listener;
        _UseSSL = useSsl;
    }
}
