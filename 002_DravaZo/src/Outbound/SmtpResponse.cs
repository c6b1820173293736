/*
 * Parses an SMTP server reply into a three-digit code, an enhanced status code and error flags,
 * and keeps the raw lines for later formatting. Each full constructor stores the lines, then
 * InitResponses reads the code from the last line and either takes the enhanced code that follows
 * it or derives one from the basic code. When the input is empty or the code is malformed,
 * InitUnknown's fixed 500 reply is used instead. The temporary and permanent error flags come from
 * the first digit of the final code, and ThrowException hands the parsed reply to
 * SmtpServerException.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace DravaZo.Outbound
{
    public class SmtpResponse
    {
        private string _message;
        private string _code;
        private string _enhancedCode;
        private bool _hasDeliveryStatus;
        private bool _hasTemporalError;
        private bool _hasPermanentError;
        private string _server;
        /// <summary>
        /// Cached result of ToString(); an empty value means it has not been built yet.
        /// </summary>
        private string _text = string.Empty;
        /// <summary>
        /// Reply lines as received; only the last one is parsed for codes, and InitUnknown replaces
        /// them with a single synthetic line.
        /// </summary>
        private string[] _messageList;

        public string Message { get { return _message; } private set { _message = value; } }
        public string[] MessageList { get { return _messageList; } }

        /// <summary>
        /// Builds the text once, joining each trimmed line with CRLF, and returns the cached copy
        /// on later calls.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(_text))
            {
                var sb = new StringBuilder();

                for (int i = 0; i < _messageList.Length; i++)
                {
                    sb.Append(_messageList[i].Trim());
                    sb.Append("\r\n");
                }

                _text = sb.ToString();
            }

            return _text;
        }

        public string ToMax512String()
        {
            return ToString(512);
        }

        /// <summary>
        /// Keeps the newest lines that fit within maxLength, counting two extra characters per line
        /// for its line break, and returns them in their original order; limits below 128 are
        /// raised to 128. Example with limit 128 and a single 200-character line: the first check
        /// sees 202, nothing is kept yet, so the line is cut to 126 characters and returned alone.
        /// </summary>
        public string ToString(int maxLength)
        {
            if (maxLength < 128) maxLength = 128;
            int currentLength = 0;
            var finalStrings = new List<string>();

            for (int i = _messageList.Length - 1; i >= 0; i--)
            {
                var line = _messageList[i].Trim();
                currentLength += line.Length + 2;

                if (currentLength <= maxLength)
                {
                    finalStrings.Add(line);
                }
                else if (finalStrings.Count == 0)
                {
                    // Only the last line can be truncated; an older line that overflows ends the
                    // walk instead.
                    finalStrings.Add(line.Substring(0, maxLength - 2));
                    break;
                }
                else
                {
                    break;
                }
            }

            var sb = new StringBuilder();

            // Lines were collected newest first, so walking backwards restores their order;
            // AppendLine uses the platform line break, unlike the CRLF used by ToString().
            for (int i = finalStrings.Count - 1; i >= 0; i--)
            {
                sb.AppendLine(finalStrings[i]);
            }

            return sb.ToString();
        }

        public string Code { get { return _code; } private set { _code = value; } }
        public string EnhancedCode { get { return _enhancedCode; } private set { _enhancedCode = value; } }
        public bool IsServerSupportDsn { get { return _hasDeliveryStatus; } set { _hasDeliveryStatus = value; } }
        public bool HasError { get { return this.HasTemporalError || this.HasPermanentError; } }
        public bool HasTemporalError { get { return _hasTemporalError; } private set { _hasTemporalError = value; } }
        public bool HasPermanentError { get { return _hasPermanentError; } private set { _hasPermanentError = value; } }
        public string Server { get { return _server; } set { _server = value; } }

        public SmtpResponse(string message) : this(message, null, false) { ; }
        public SmtpResponse(string[] messageList) : this(messageList, null, false) { ; }
        public SmtpResponse(string responseMessage, string server) : this(responseMessage, server, false) { ; }

        public SmtpResponse(string responseMessage, string server, bool serverSupportDsn)
        {
            this.IsServerSupportDsn = serverSupportDsn;
            // A missing server name is replaced by the OutboundServer placeholder, so a newly
            // built response has a non-empty Server.
            this.Server = string.IsNullOrEmpty(server) ? OutboundServer.NotResolvedServer : server;

            if (string.IsNullOrEmpty(responseMessage))
            {
                InitUnknown();
                return;
            }

            // Splitting on LF alone keeps any CR in each stored line, Message included; blank
            // pieces are dropped, so input made only of LFs falls back to InitUnknown.
            _messageList = responseMessage.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (_messageList.Length == 0)
            {
                InitUnknown();
                return;
            }

            InitResponses();

            // Code is three legal digits here, or "500" after a fallback, so reading its first
            // character cannot fail; 2xx and 3xx replies set neither flag.
            this.HasTemporalError = this.Code[0] == '4';
            this.HasPermanentError = this.Code[0] == '5';
        }

        public SmtpResponse(string[] responseMessageList, string server) : this(responseMessageList, server, false) { ; }

        public SmtpResponse(string[] responseMessageList, string server, bool serverSupportDsn)
        {
            this.IsServerSupportDsn = serverSupportDsn;
            this.Server = string.IsNullOrEmpty(server) ? OutboundServer.NotResolvedServer : server;

            if (responseMessageList == null || responseMessageList.Length == 0)
            {
                InitUnknown();
                return;
            }

            // The array is stored as given and parsed without splitting or dropping empty entries.
            _messageList = responseMessageList;

            InitResponses();

            this.HasTemporalError = this.Code[0] == '4';
            this.HasPermanentError = this.Code[0] == '5';
        }

        /// <summary>
        /// Example: the last line "250 2.1.5 Recipient OK" gives Code "250" and EnhancedCode
        /// "2.1.5", while "250 OK" gives Code "250" and a derived "2.5.0"; Message keeps the whole
        /// last line.
        /// </summary>
        private void InitResponses()
        {
            var fullMessage = _messageList[_messageList.Length - 1];

            this.Message = fullMessage;
            int firstWhiteSpace = fullMessage.IndexOfAny(" \t\r\n".ToCharArray());

            this.Code = (firstWhiteSpace == -1) ? fullMessage : fullMessage.Substring(0, firstWhiteSpace);

            if (IsLegalCode(this.Code))
            {
                // Skips the separator after the code and trims, so the next word becomes the
                // candidate enhanced code.
                fullMessage = (firstWhiteSpace == -1) ? string.Empty : fullMessage.Substring(firstWhiteSpace + 1).Trim();
                firstWhiteSpace = fullMessage.IndexOfAny(" \t\r\n".ToCharArray());

                var statusCode = ((firstWhiteSpace == -1) ? fullMessage : fullMessage.Substring(0, firstWhiteSpace)).Trim();

                if (IsLegalEnhance(statusCode))
                {
                    this.EnhancedCode = statusCode;

                    return;
                }

                ProduceEnhanceCode();

                return;
            }

            InitUnknown();
        }

        /// <summary>
        /// Interleaves the three code digits with dots and keeps the first five characters, so
        /// "421" becomes "4.2.1"; the six-slot buffer relies on IsLegalCode having ensured exactly
        /// three characters.
        /// </summary>
        private void ProduceEnhanceCode()
        {
            char[] target = new char[6];
            int pos = 0;

            foreach (char c in this.Code)
            {
                target[pos++] = c;
                target[pos++] = '.';
            }

            this.EnhancedCode = new string(target, 0, 5);
        }

        /// <summary>
        /// Accepts class.subject.detail, where class is one digit from 2 to 5 and the other two
        /// parts are one to three numeric characters each, as in "5.7.1".
        /// </summary>
        private bool IsLegalEnhance(string enhancedCode)
        {
            string[] ss = enhancedCode.Split(".".ToCharArray());

            if (ss.Length != 3) return false;
            if (ss[0].Length != 1 || ss[1].Length < 1 || ss[1].Length > 3 || ss[2].Length < 1 || ss[2].Length > 3)
            {
                return false;
            }

            string s;

            s = ss[0];
            if (s[0] < '2' || s[0] > '5') return false;

            s = ss[1]; foreach (char c in s) { if (!char.IsNumber(c)) return false; }
            s = ss[2]; foreach (char c in s) { if (!char.IsNumber(c)) return false; }

            return true;
        }

        /// <summary>
        /// Accepts exactly three characters: first 2 to 5, second 0 to 5, third any decimal digit;
        /// "250" passes, while "199" and "260" fail.
        /// </summary>
        private bool IsLegalCode(string code)
        {
            if (code.Length != 3) return false;

            char c = code[0];
            if (c < '2' || c > '5') return false;

            c = code[1];
            if (c < '0' || c > '5') return false;

            c = code[2];
            if (c < '0' || c > '9') return false;

            return true;
        }

        /// <summary>
        /// Replaces any partial parse with a fixed permanent failure, so Code, EnhancedCode and
        /// Message are set and the flag checks in the constructors still work.
        /// </summary>
        private void InitUnknown()
        {
            this.Code = "500";
            this.EnhancedCode = "5.0.0";
            this.Message = "500 failed to parse response message";
            this.HasPermanentError = true;
            _messageList = new string[] { this.Message };
        }

        public void ThrowException()
        {
            throw new SmtpServerException(this);
        }
    }
}
