/*
 * Holds default delivery status notification settings for outbound drops (which report types to
 * request, the report format and a postmaster name), each exposed as a plain read/write property
 * with no validation.
 */
using DravaZo.Mime;

namespace DravaZo.Outbound
{
    /// <summary>
    /// Drop configuration
    /// </summary>
    public class DropConfig
    {
        public DsnTypeRequested DefaultReports
        {
            get { return defaultReports; }
            set { defaultReports = value; }
        }

        public DsnFormatRequested DefaultDsnFormat
        {
            get { return defaultDsnFormat; }
            set { defaultDsnFormat = value; }
        }

        public string PostMaster
        {
            get { return postMaster; }
            set { postMaster = value; }
        }

        /// <summary>
        /// Failure and Delay are combined with a bitwise OR, so both report types are requested by
        /// default.
        /// </summary>
        DsnTypeRequested defaultReports = DsnTypeRequested.Failure | DsnTypeRequested.Delay;
        DsnFormatRequested defaultDsnFormat = DsnFormatRequested.Headers;
        string postMaster = "PostMaster";
    }
}
