/*
 * Wraps one send connector held by the server, keeping a local copy of its configuration and run
 * state. Instances come only from FromStatus, which pairs an OutboundConnectorStatus snapshot with
 * the ServerConnection used for later commands. Resume, Pause and Update each send a command, read
 * the reply and parse it as a fresh status that replaces all four local values. Delete sends its
 * command and leaves local state untouched.
 */
using Newtonsoft.Json;

namespace DravaZo.Outbound
{
    /// <summary>
    /// Specifies outbound connector.
    /// </summary>
    public class SendConnector
    {
        /// <summary>
        /// Gets or sets connector configuration.
        /// </summary>
        public OutboundConfig Config {
            get { return this.config; }
            set { this.config = value; }
        }

        /// <summary>
        /// Gets wether is connector running.
        /// </summary>
        public bool IsRunning {
            // The setter is private, so run state changes only through the constructor and the
            // replies read by Resume, Pause and Update.
            get { return this.isRunning; }
            private set { this.isRunning = value; }
        }

        /// <summary>
        /// Gets wether is connector paused.
        /// </summary>
        public bool IsPaused {
            get { return this.isPaused; }
            private set { this.isPaused = value; }
        }

        /// <summary>
        /// Gets connector status.
        /// </summary>
        public string Status {
            get { return this.status; }
            private set { this.status = value; }
        }

        /// <summary>
        /// This is the only way to create an instance, since the constructor is private. The
        /// connection passed here is used for every later command.
        /// </summary>
        internal static SendConnector FromStatus(ZalnoNix.ServerConnection connection, OutboundConnectorStatus status) {
            return new SendConnector(connection, status);
        }

        private ZalnoNix.ServerConnection connection;
        private OutboundConfig config;
        private bool isRunning;
        private bool isPaused;
        private string status = string.Empty;

        private SendConnector(ZalnoNix.ServerConnection connection, OutboundConnectorStatus status) {
            this.connection = connection;
            // Config is taken from the status object as is. If it is null, Resume, Pause and
            // Delete throw when they read Config.Id.
            this.Config = status.Config;
            this.IsRunning = status.IsRunning;
            this.IsPaused = status.IsPaused;
            this.Status = status.Status;
        }

        /// <summary>
        /// Resumes paused send connector.
        /// </summary>
        public void Resume() {
            // The connector is identified to the server only by its Id. Unsaved edits to Config
            // are not sent and are overwritten by the reply below.
            string[] parameters = new string[] { this.Config.Id };
            var request = new Cmdlet.CommandRequest() {
                Command = Cmdlet.CommandType.ResumeSendConnector,
                Parameters = parameters
            };

            this.connection.Send(request);
            // The reply is read right after sending, and its body is parsed as an
            // OutboundConnectorStatus. Its values then replace the local ones, so the object shows
            // the state the server reports after resuming.
            var connector = JsonConvert.DeserializeObject<OutboundConnectorStatus>(this.connection.ReadResponse().ResponseBody);

            this.Config = connector.Config;
            this.Status = connector.Status;
            this.IsRunning = connector.IsRunning;
            this.IsPaused = connector.IsPaused;
        }

        /// <summary>
        /// Pauses send connector.
        /// </summary>
        public void Pause() {
            // Same request-and-refresh sequence as Resume, only with the PauseSendConnector
            // command.
            string[] parameters = new string[] { this.Config.Id };
            var request = new Cmdlet.CommandRequest() {
                Command = Cmdlet.CommandType.PauseSendConnector,
                Parameters = parameters
            };

            this.connection.Send(request);
            var connector = JsonConvert.DeserializeObject<OutboundConnectorStatus>(this.connection.ReadResponse().ResponseBody);

            this.Config = connector.Config;
            this.Status = connector.Status;
            this.IsRunning = connector.IsRunning;
            this.IsPaused = connector.IsPaused;
        }

        /// <summary>
        /// Update send connector.
        /// </summary>
        public void Update() {
            // Unlike Pause and Resume, the whole Config is serialized to JSON as the single
            // parameter, so every field currently set on Config is what the server receives.
            string[] parameters = new string[] { JsonConvert.SerializeObject(this.Config) };
            var request = new Cmdlet.CommandRequest() {
                Command = Cmdlet.CommandType.SetSendConnector,
                Parameters = parameters
            };

            this.connection.Send(request);
            var connector = JsonConvert.DeserializeObject<OutboundConnectorStatus>(this.connection.ReadResponse().ResponseBody);

            this.Config = connector.Config;
            this.Status = connector.Status;
            this.IsRunning = connector.IsRunning;
            this.IsPaused = connector.IsPaused;
        }

        /// <summary>
        /// Delete send connector from configuration.
        /// </summary>
        public void Delete() {
            Cmdlet.CommandRequest request = new Cmdlet.CommandRequest();
            request.Command = Cmdlet.CommandType.DeleteSendConnector;
            request.Parameters = new string[] { this.Config.Id };
            this.connection.Send(request);
            // The reply is read but not parsed, so Config, Status and the flags keep their last
            // values after deletion.
            this.connection.ReadResponse();
        }
    }
}
