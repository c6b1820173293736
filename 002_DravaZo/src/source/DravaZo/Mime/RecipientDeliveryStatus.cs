/*
 * Per-recipient delivery states. BadFail and GoodFail reuse the values of PermantFail (5) and
 * Expired (4), so a switch cannot have cases for both names of a pair.
 */
namespace DravaZo.Mime {
    public enum RecipientDeliveryStatus {
        // Basic status code
        Received = 0,

        Categorized = 1,

        TempFail = 2,

        TempFailAndDelayed = 3,

        // Additional status code
        Expired = 4,

        PermantFail = 5,

        Dropped = 6,

        Delivered = 7,

        Aborted = 8,

        BadFail = PermantFail,

        GoodFail = Expired
    }
}
