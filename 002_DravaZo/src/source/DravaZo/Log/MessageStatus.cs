/*
 * Message states 0–5; each is one lower than the similarly named JournalType member.
 */
namespace DravaZo.Log {
    public enum MessageStatus {
        Received = 0,

        Categorized = 1,

        Dropped = 2,

        Delivered = 3,

        Failed = 4,

        Aborted = 5
    }
}
