/*
 * Holds the settings for one inbound service as plain get/set properties. Each property is backed
 * by a field with a default, so a freshly constructed instance is usable before anything is
 * assigned. No setter validates or copies its input, so callers can store null, negative numbers
 * or shared arrays. The only behaviour is HasCertificateLocator, which reports whether the
 * certificate object carries both a thumbprint and a store name.
 */
using System;
using System.Runtime.CompilerServices;

using DravaZo.Tcp;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravaZo.Log;

namespace DravaZo.Inbound
{
    public class InboundConfig
    {
        #region Public Constructors

        public InboundConfig()
        {
        }

        #endregion

        #region Public Members

        private string _id;

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Defaults to true, so a configuration that never sets this flag reads as enabled.
        /// </summary>
        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        private InboundWorkMode _workMode;

        public InboundWorkMode WorkMode
        {
            get { return _workMode; }
            set { _workMode = value; }
        }

        /// <summary>
        /// The default begins with the 220 reply code and ends with CRLF, as an SMTP greeting line
        /// requires. The angle-bracket tokens are stored literally and are not expanded by this
        /// class.
        /// </summary>
        private string _banner = "220 <ServerName> DravaZo, Version: <Version> ready at <Rfc822UtcDateTime>\r\n";

        public string Banner
        {
            get { return _banner; }
            set { _banner = value; }
        }

        /// <summary>
        /// Inbound Ip end-points (non ssl)
        /// </summary>
        private InboundEndPoint[] _addresses;

        /// <summary>
        /// Unlike LimitRules, this array and SslAddresses have no initializer and stay null until
        /// assigned, so readers must handle null as well as empty.
        /// </summary>
        public InboundEndPoint[] Addresses
        {
            get { return _addresses; }
            set { _addresses = value; }
        }

        /// <summary>
        /// Inbound Ip end-points (ssl)
        /// </summary>
        private InboundEndPoint[] _sslAddresses;

        public InboundEndPoint[] SslAddresses
        {
            get { return _sslAddresses; }
            set { _sslAddresses = value; }
        }

        private bool _connectionRequireSsl = false;

        public bool ConnectionRequireSsl
        {
            get { return _connectionRequireSsl; }
            set { _connectionRequireSsl = value; }
        }

        /// <summary>
        /// Starts as a new certificate object. Assigning null is allowed, and HasCertificateLocator
        /// then returns false instead of throwing.
        /// </summary>
        private InboundSslCertificate _certificate = new InboundSslCertificate();

        public InboundSslCertificate Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }

        /// <summary>
        /// Specifies the AcceptedIPAddresses for the session
        /// </summary>
        private AcceptedIPAddresses _connectionIPAddress = new AcceptedIPAddresses()
        {
            Control = IPAddressControl.AcceptAllExceptInList
        };

        /// <summary>
        /// The default rule uses AcceptAllExceptInList with an empty address list. Each config
        /// builds its own instance, so editing one config's list does not change another's.
        /// </summary>
        public AcceptedIPAddresses ConnectionIPAddress
        {
            get { return _connectionIPAddress; }
            set { _connectionIPAddress = value; }
        }

        /// <summary>
        /// Specifies the AcceptedIPAddresses for the session
        /// </summary>
        private AcceptedIPAddresses _relayIPAddress = new AcceptedIPAddresses()
        {
            Control = IPAddressControl.DenyAllExceptInList
        };

        /// <summary>
        /// Defaults to DenyAllExceptInList with an empty list, the opposite control mode from
        /// ConnectionIPAddress.
        /// </summary>
        public AcceptedIPAddresses RelayIPAddress
        {
            get { return _relayIPAddress; }
            set { _relayIPAddress = value; }
        }

        /// <summary>
        /// Specifies the type(s) of Smtp commands and extensions that can be used
        /// when this server is used as a Client
        /// </summary>
        private InboundAccess _userAccess = InboundAccess.Standard;

        public InboundAccess UserAccess
        {
            get { return _userAccess; }
            set { _userAccess = value; }
        }

        private string _heloDomain = null;

        public string HeloDomain
        {
            get { return _heloDomain; }
            set { _heloDomain = value; }
        }

        /// <summary>
        /// The default combines three TlsOption values with bitwise OR. Test a single option with a
        /// mask, for example (Tls &amp; TlsOption.StartTlsServer) != 0.
        /// </summary>
        private TlsOption _tls = TlsOption.ConnectClient | TlsOption.StartTlsClient | TlsOption.StartTlsServer;

        public TlsOption Tls
        {
            get { return _tls; }
            set { _tls = value; }
        }

        /// <summary>
        /// The timing defaults of 300, 60 and 5 are bare integers, and this class fixes no unit for
        /// them.
        /// </summary>
        private int _connectionTimeout = 300;

        public int ConnectionTimeout
        {
            get { return _connectionTimeout; }
            set { _connectionTimeout = value; }
        }

        private int _connectionInactivityTimeout = 60;

        public int ConnectionInactivityTimeout
        {
            get { return _connectionInactivityTimeout; }
            set { _connectionInactivityTimeout = value; }
        }

        private int _tarpitInterval = 5;

        public int TarpitInterval
        {
            get { return _tarpitInterval; }
            set { _tarpitInterval = value; }
        }

        private InboundLimit _limit = new InboundLimit();

        public InboundLimit Limit
        {
            get { return _limit; }
            set { _limit = value; }
        }

        /// <summary>
        /// Defaults to an empty array rather than null, so a loop over it needs no null check until
        /// a caller assigns null.
        /// </summary>
        private InboundLimitRule[] _limitRules = new InboundLimitRule[0];

        public InboundLimitRule[] LimitRules
        {
            get { return _limitRules; }
            set { _limitRules = value; }
        }

        /// <summary>
        /// Default cap of 10000, stored as given; nothing in this class enforces it.
        /// </summary>
        private int _maxMessageInQueue = 10000;

        public int MaxMessageInQueue
        {
            get { return _maxMessageInQueue; }
            set { _maxMessageInQueue = value; }
        }

        #endregion

        /// <summary>
        /// Returns true only when Certificate is non-null and both Thumbprint and StoreName are
        /// non-empty. For example, a thumbprint with an empty StoreName gives false. The null check
        /// comes first, so the short-circuiting &amp;&amp; stops the later property reads from
        /// throwing on a null Certificate.
        /// </summary>
        internal bool HasCertificateLocator()
        {
            return (Certificate != null
                    && string.IsNullOrEmpty(Certificate.Thumbprint) == false
                    && string.IsNullOrEmpty(Certificate.StoreName) == false);
        }
    }
}
