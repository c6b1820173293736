using System;
using System.IO.Pipes;
using System.Threading;
using DravaZo;
using DravaZo.Cmdlet;

namespace ZalnoNix
{
    /// <summary>
    /// Defines connection to DravaZo Windows Service
    /// </summary>
    public class ServerConnection
    {
        /// <summary>
        /// Held from Send until ReadResponse, so only one request and response is in flight on the
        /// pipe at a time.
        /// </summary>
        private object _sync = new object();
        private readonly string _PIPE_NAME = "b59336c8-1faf-4868-8725-79c2b8cfe856";
        private NamedPipeClientStream _pipe;
        private CommandChannel _pipeReader;
        private bool _connected;

        /// <summary>
        /// Gets whether client is connected to server 
        /// </summary>
        private bool Connected { get { return _connected; } set { _connected = value; } }

        /// <summary>
        /// Connects to the DravaZo Windows Service
        /// </summary>
        public void Connect()

        { ConnectCore(); }

        /// <summary>
        /// Disconnects from the DravaZo Windows Service
        /// </summary>
        public void Disconnect()

        {
            DisconnectCore();
        }

        private void ConnectCore()

        {
            // Closes any previous pipe before opening a new one.
            DisconnectCore();

            _pipe = new NamedPipeClientStream(_PIPE_NAME);

            // Connect to the pipe or wait until the pipe is available
            _pipe.Connect(5000);
            _pipeReader = new CommandChannel(_pipe);

            // Connected becomes true only after this succeeds; if connecting throws, the state
            // stays disconnected.
            _pipeReader.SendEmptyResponse();

            Connected = true;
        }

        private void DisconnectCore()

        {
            // Exceptions from Close are swallowed so that Connected is always reset.
            try {
                if (_pipe != null) {
                    _pipe.Close();
                    _pipe = null;
                }

                if (_pipeReader != null)

                    _pipeReader = null;
            }
            catch {
            }

            Connected = false;
        }

        private void ReconnectIfNeeded()
        {
            try {
                // When connected, a Ping runs before every request, which adds one round trip per
                // command; a failed ping triggers a reconnect.
                if (!Connected || !PingCore())
                    ConnectCore();
            }
            catch (Exception ex) {
                throw new Exception(String.Format("Cannot connect to EaSmtpService. Error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Checks whether server responding on the pipe
        /// </summary>
        /// <returns>True - connection is active, False - server is inactive or connection is lost</returns>
        public bool Ping()
        {
            // Returns false without locking or reconnecting when not connected.
            if (!Connected)
                return false;

            lock (_sync) {
                return PingCore();
            }
        }

        private bool PingCore()
        {
            try {
                CommandRequest request = new CommandRequest() { Command = CommandType.Ping, Parameters = new string[] {} };

                _pipeReader.WriteRequest(request);

                _pipeReader.ReadResponse();
                return true;
            }
            catch {
                // Any failure marks the connection as lost, so the next Send reconnects.
                Connected = false;
                return false;
            }
        }

        /// <summary>
        /// Sends a request; the connection stays locked until ReadResponse has read its answer
        /// </summary>
        internal void Send(CommandRequest request)
        {
            // The lock is deliberately not released on success; ReadResponse releases it. Monitor
            // is thread-bound, so that call must come from this thread.
            Monitor.Enter(_sync);
            try {
                ReconnectIfNeeded();

                _pipeReader.WriteRequest(request);
            }
            catch {
                // On failure ReadResponse will not be called, so the lock is released here.
                Monitor.Exit(_sync);
                throw;
            }
        }

        internal CommandResponse ReadResponse()
        {
            try {
                CommandResponse resp = _pipeReader.ReadResponse();

                if (!resp.Success)
                    throw new Exception(resp.ResponseBody);

                return resp;
            }
            finally {
                // Releases the lock taken in Send even when the read or the response fails.
                // Calling this without a preceding Send throws SynchronizationLockException.
                Monitor.Exit(_sync);
            }
        }
    }
}
