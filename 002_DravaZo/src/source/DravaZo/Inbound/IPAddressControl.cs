/*
 * Chooses whether the IP address list acts as a deny list or an allow list.
 */
namespace DravaZo.Inbound {
    public enum IPAddressControl {
        AcceptAllExceptInList = 0,

        DenyAllExceptInList = 1,
    }
}
