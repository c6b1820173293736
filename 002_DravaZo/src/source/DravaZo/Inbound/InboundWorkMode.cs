/*
 * Five inbound modes; Production, value zero, is the default.
 */
namespace DravaZo.Inbound {
    public enum InboundWorkMode {
        Production = 0,

        Maintenance = 1,

        UnlimitedTest = 2,

        TestSenderAndRecipient = 3,

        FullTestAndAbortMessage = 4,
    }
}
