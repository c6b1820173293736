/*
 * Journal categories; Unknown aliases All, so both equal zero.
 */
namespace DravaZo.Log {
    public enum JournalType {
        All=0,

        Unknown=All,

        Received=1,

        Categorized=2,

        Dropped=3,

        Sent=4,

        Failed=5,

        Aborted=6
    }
}
