/*
 * Holds the settings of one inbound listener as plain mutable properties whose defaults make a new
 * object usable at once: enabled, a fixed greeting banner, both TLS options allowed, and the
 * limit, certificate and IP-list objects created up front. No property checks or links its value
 * to another, so any range or consistency rule must be kept by the code that reads or fills this
 * object.
 */
using DravaZo.Tcp;
using Newtonsoft.Json;

namespace DravaZo.Inbound{
    public class InboundConfig{
        /// <summary>
        /// Name, Id, HeloDomain and both endpoint arrays have no initializer and start null, unlike
        /// LimitRules; readers must check them before use or iteration.
        /// </summary>
        private string name;
        private string id;
        private bool isEnabled = true;
        private string banner = "obdelor Enterprise Anti-spam Center";
        private InboundWorkMode workMode;
        private InboundEndPoint[] addresses;
        private InboundEndPoint[] sslAddresses;
        private bool connectionRequireSsl = false;
        private InboundSslCertificate certificate = new InboundSslCertificate();
        /// <summary>
        /// The connection and relay lists both start empty but with opposite controls. By those
        /// enum names, an empty connection list admits every source, while an empty relay list
        /// grants relay to none.
        /// </summary>
        private AcceptedIPAddresses connectionIPAddress = new AcceptedIPAddresses { Control = IPAddressControl.AcceptAllExceptInList };
        private AcceptedIPAddresses relayIPAddress = new AcceptedIPAddresses { Control = IPAddressControl.DenyAllExceptInList };
        /// <summary>
        /// The values are combined with |, so UserAccess holds a set of InboundAccess flags; the
        /// default turns on two of them.
        /// </summary>
        private InboundAccess userAccess = InboundAccess.RelayToAnonymousAuth | InboundAccess.ExternalRelayToAnonymousTls;
        private string heloDomain;
        /// <summary>
        /// TLS options are combined the same way, so StartTls and Tls are both enabled by default
        /// and can be switched off one at a time.
        /// </summary>
        private TlsOption tls = TlsOption.StartTls | TlsOption.Tls;
        /// <summary>
        /// The timeouts and the tarpit interval are plain ints with no unit fixed here; defaults
        /// are 300, 60 and 5.
        /// </summary>
        private int connectionTimeout = 300;
        private int connectionInactivityTimeout = 60;
        private int tarpitInterval = 5;
        private InboundLimit limit = new InboundLimit();
        /// <summary>
        /// Starts as an empty array so that iterating the rules needs no null check until a caller
        /// assigns null.
        /// </summary>
        private InboundLimitRule[] limitRules = new InboundLimitRule[0];
        private int maxMessageInQueue = 10000;
        public string Id { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public bool IsEnabled { get { return isEnabled; } set { isEnabled = value; } }
        public InboundWorkMode WorkMode { get { return workMode; } set { workMode = value; } }
        public string Banner { get { return banner; } set { banner = value; } }
        public InboundEndPoint[] Addresses { get { return addresses; } set { addresses = value; } }
        public InboundEndPoint[] SslAddresses { get { return sslAddresses; } set { sslAddresses = value; } }
        public bool ConnectionRequireSsl { get { return connectionRequireSsl; } set { connectionRequireSsl = value; } }
        public InboundSslCertificate Certificate { get { return certificate; } set { certificate = value; } }
        public AcceptedIPAddresses ConnectionIPAddress { get { return connectionIPAddress; } set { connectionIPAddress = value; } }
        public AcceptedIPAddresses RelayIPAddress { get { return relayIPAddress; } set { relayIPAddress = value; } }
        public InboundAccess UserAccess { get { return userAccess; } set { userAccess = value; } }
        public string HeloDomain { get { return heloDomain; } set { heloDomain = value; } }
        public TlsOption Tls { get { return tls; } set { tls = value; } }
        public int ConnectionTimeout { get { return connectionTimeout; } set { connectionTimeout = value; } }
        public int ConnectionInactivityTimeout { get { return connectionInactivityTimeout; } set { connectionInactivityTimeout = value; } }
        public int TarpitInterval { get { return tarpitInterval; } set { tarpitInterval = value; } }
        public InboundLimit Limit { get { return limit; } set { limit = value; } }
        public InboundLimitRule[] LimitRules { get { return limitRules; } set { limitRules = value; } }
        public int MaxMessageInQueue { get { return maxMessageInQueue; } set { maxMessageInQueue = value; } }
    }
}
