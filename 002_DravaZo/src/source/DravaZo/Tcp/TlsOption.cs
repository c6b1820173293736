using System.Net.Sockets;

namespace DravaZo.Tcp {
    /// <summary>
    /// Values other than Default are distinct powers of two, so they can be combined; None equals
    /// Default.
    /// </summary>
    public enum TlsOption {
        Default=0,

        Tls=1,

        Tls11=2,

        Tls12=4,

        None=Default,

        StartTls=8,

        ConnectClient=16,

        StartTlsClient=32,

        StartTlsServer=64,

        LookupDomain=128
    }
}
