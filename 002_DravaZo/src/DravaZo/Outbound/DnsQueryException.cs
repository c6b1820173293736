using System;
using System.ComponentModel;

namespace DravaZo.Outbound
{
    /// <summary>
    /// Specified exception for querying DNS
    /// </summary>
    public class DnsQueryException : Exception
    {
        #region Fields
        public static readonly int DNS_ERROR_INVALID_NAME = 123;
        public static readonly int DNS_ERROR_RCODE_FORMAT_ERROR = 9001;
        public static readonly int DNS_ERROR_RCODE_SERVER_FAILURE = 9002;
        public static readonly int DNS_ERROR_RCODE_NAME_ERROR = 9003;
        public static readonly int DNS_ERROR_RCODE_NOT_IMPLEMENTED = 9004;
        public static readonly int DNS_ERROR_RCODE_REFUSED = 9005;
        public static readonly int DNS_ERROR_INVALID_NAME_CHAR = 9560;
        public static readonly int ERROR_TIMEOUT = 1460;
        public static readonly int WSAECONNRESET = 10054;

        /// <summary>
        /// Holds the name and rcode errors. Timeout and connection reset are not listed.
        /// </summary>
        private static int[] _KnownErrorCodes = new int[]
        {
            DNS_ERROR_INVALID_NAME,
            DNS_ERROR_RCODE_FORMAT_ERROR,
            DNS_ERROR_RCODE_SERVER_FAILURE,
            DNS_ERROR_RCODE_NAME_ERROR,
            DNS_ERROR_RCODE_NOT_IMPLEMENTED,
            DNS_ERROR_RCODE_REFUSED,
            DNS_ERROR_INVALID_NAME_CHAR
        };

        private string _Host;
        private int _ErrorCode;
        private string _Message = string.Empty;
        private bool _IsPermanent;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructing from native query error code.
        /// </summary>
        /// <param name="code">Native query error code.</param>
        /// <param name="host">Host that being querying.</param>
        public DnsQueryException(int code, string host)
        {
            // The system text for the code is the default message. The branches below replace it
            // with fixed wording for four codes.
            Win32Exception ex = new Win32Exception(code);
            this.ErrorCode = code;
            this._Message = ex.Message;
            if (code == DNS_ERROR_INVALID_NAME)
            { this._Message = "Invalid domain name"; }
            else if (code == DNS_ERROR_RCODE_NAME_ERROR)
                this._Message = "DNS name does not exist";
            else if (code == ERROR_TIMEOUT)
                this._Message = "Dns timeout";
            else if (code == WSAECONNRESET)
                this._Message = "Dns connection unavailable";

            this.Host = host;

            // Permanent means repeating the same query gives the same error. This covers the
            // invalid-name code and any code from 9001 to 9999 except server failure (9002) and
            // refused (9005). So 9003 and 9560 are permanent, while timeout (1460) and connection
            // reset (10054) are not.
            this.IsPermanent = (code == DNS_ERROR_INVALID_NAME
                || (code > 9000
                && code < 10000
                && code != DNS_ERROR_RCODE_SERVER_FAILURE
                && code != DNS_ERROR_RCODE_REFUSED));
        }
        #endregion

        #region Properties
        /// <summary>
        /// Host that throwing the exception.
        /// </summary>
        public string Host
        {
            get { return _Host; }
            private set { _Host = value; }
        }

        /// <summary>
        /// Native error code.
        /// </summary>
        public int ErrorCode
        {
            get { return _ErrorCode; }
            private set { _ErrorCode = value; }
        }

        /// <summary>
        /// A message describle about the error.
        /// </summary>
        public override string Message
        {
            // Overridden because the base constructor is never given a message. Returns the text
            // chosen in the constructor.
            get { return _Message; }
        }

        /// <summary>
        /// Occours by bad host name, or invalid character.
        /// Any query for the same error will return the same error.
        /// </summary>
        public bool IsPermanent
        {
            get { return _IsPermanent; }
            private set { _IsPermanent = value; }
        }
        #endregion
    }
}
