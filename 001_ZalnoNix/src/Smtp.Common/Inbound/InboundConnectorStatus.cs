/*
 * Reports a connector's running flag and free-text status next to the InboundConfig it runs under.
 */
namespace DravaZo.Inbound{
    public class InboundConnectorStatus{
        public bool IsRunning { get; set; }
        public InboundConfig Config { get; set; }
        public string Status { get; set; }
    }
}
