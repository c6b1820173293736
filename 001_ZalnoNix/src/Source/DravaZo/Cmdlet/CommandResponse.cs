/*
 * Holds the server's reply to one command. The callers shown read only ResponseBody, usually as
 * JSON to deserialize.
 */
namespace DravaZo.Cmdlet
{
    public class CommandResponse
    {
        #region Field
        CommandType _command;
        /// <summary>
        /// Defaults to success and an empty body, so a reply that never sets them reads as a
        /// successful empty result.
        /// </summary>
        bool _success=true;
        string _responseBody=string.Empty;
        #endregion

        #region Constructor
        public CommandResponse() { }
        #endregion

        #region Property
        public CommandType Command
        {
            get { return _command; }
            set { _command = value; }
        }
        public bool Success
        {
            get { return _success; }
            set { _success = value; }
        }
        public string ResponseBody
        {
            get { return _responseBody; }
            set { _responseBody = value; }
        }
        #endregion
    }
}
