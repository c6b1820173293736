namespace DravaZo.Cmdlet
{
    public class CommandRequest
    {
        private CommandType _command;
        private string[] _parameters;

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
    }
}
