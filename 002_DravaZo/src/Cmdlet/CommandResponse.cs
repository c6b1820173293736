namespace DravaZo.Cmdlet
{
    public class CommandResponse
    {
        private CommandType _command;
        private bool _success = true;
        private string _responseBody = string.Empty;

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
    }
}
