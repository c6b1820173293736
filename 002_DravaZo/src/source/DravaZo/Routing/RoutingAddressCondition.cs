/*
 * Picks which addresses a routing rule covers; None equals All.
 */
namespace DravaZo.Routing {
    public enum RoutingAddressCondition {
        All,

        InList,

        NotInList,

        None = All,
    }
}
