/*
 * Carries one command to the server as a CommandType plus string arguments. The callers shown pass
 * JSON text, ids or the words "true"/"false" as those arguments.
 */
namespace DravaZo.Cmdlet
{
    public class CommandRequest
    {
        #region Field
        CommandType _command;
        /// <summary>
        /// Stays null until it is set; every caller shown assigns an array, sometimes an empty one.
        /// </summary>
        string[] _parameters;
        #endregion

        #region Constructor
        public CommandRequest() { }
        #endregion

        #region Property
        public CommandType Command
        {
            get { return _command; }
            set { _command = value; }
        }
        public string[] Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }
        #endregion
    }
}
