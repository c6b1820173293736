/*
 * Converts delivery status notification request types between DsnTypeRequested flags and a
 * comma-separated text form. Parse and ToString use the same keywords plus NEVER, so ToString
 * output parses back to the same flags.
 */
namespace DravaZo.Mime
{
    /// <summary>
    /// Represents service that can be used to convert DSN types to string and back.
    /// </summary>
    public class DsnTypeConverter
    {
        /// <summary>
        /// Converts string representation into DsnTypeRequested enumeration.
        /// </summary>
        public static DsnTypeRequested Parse(string input) {
            if (string.IsNullOrEmpty(input)) {
                return DsnTypeRequested.NotSpecified;
            }

            // NEVER is recognised only as the whole input, case-insensitively. Inside a list such
            // as "SUCCESS,NEVER" it matches none of the keywords below and is dropped.
            if (string.Compare(input, "NEVER", true) == 0) {
                return DsnTypeRequested.Never;
            }

            DsnTypeRequested result = DsnTypeRequested.NotSpecified;
            // Tokens are compared as they stand, without trimming. Any token other than SUCCESS,
            // FAILURE or DELAY adds nothing, so input with no known token returns NotSpecified.
            string[] types = input.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

            foreach (string type in types) {
                if (string.Compare(type, "SUCCESS", true) == 0) {
                    result |= DsnTypeRequested.Success;
                }
                else if (string.Compare(type, "FAILURE", true) == 0) {
                    result |= DsnTypeRequested.Failure;
                }
                else if (string.Compare(type, "DELAY", true) == 0) {
                    result |= DsnTypeRequested.Delay;
                }
            }

            return result;
        }

        /// <summary>
        /// Converts DsnTypeRequested into string.
        /// </summary>
        public static string ToString(DsnTypeRequested dsnType) {
            if (dsnType == DsnTypeRequested.NotSpecified) {
                return string.Empty;
            }

            if (dsnType == DsnTypeRequested.Never) {
                return "NEVER";
            }

            System.Collections.Generic.List<string> results = new System.Collections.Generic.List<string>();

            if ((dsnType & DsnTypeRequested.Success) == DsnTypeRequested.Success) {
                results.Add("SUCCESS");
            }

            if ((dsnType & DsnTypeRequested.Failure) == DsnTypeRequested.Failure) {
                results.Add("FAILURE");
            }

            if ((dsnType & DsnTypeRequested.Delay) == DsnTypeRequested.Delay) {
                results.Add("DELAY");
            }

            // Reached when the value holds none of the three flags checked above. Otherwise the
            // list is in SUCCESS, FAILURE, DELAY order, e.g. Delay|Success gives "SUCCESS,DELAY".
            if (results.Count == 0) {
                return string.Empty;
            }

            return string.Join(",", results);
        }
    }
}
