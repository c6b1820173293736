using System.Net.Sockets;

namespace DravaZo.Outbound {
    /// <summary>
    /// Proxy protocol
    /// </summary>
    public enum ProxyProtocol {
        Http,

        Socks5,

        Socks4
    }
}
