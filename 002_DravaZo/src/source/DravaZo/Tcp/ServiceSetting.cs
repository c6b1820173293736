using System.Net.Sockets;

namespace DravaZo.Tcp {
    public enum TlsOption {
        Default=0,

        Tls=1,

        Tls11=2,

        Tls12=4
    }
}
