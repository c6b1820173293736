/*
 * Delivery targets for a message; Unknown, value zero, is the default.
 */
namespace DravaZo.Mime {
    public enum DeliveryMethod {
        Unknown = 0,

        File = 1,

        Mailbox = 2,

        Smtp = 3,

        DeliveryAgent = 4
    }
}
