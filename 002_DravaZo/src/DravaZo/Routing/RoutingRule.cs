/*
 * Holds one routing rule's settings: whether it is enabled, a sender condition and list, a
 * recipient condition and list, and a connector id.
 */
namespace DravaZo.Routing
{
    public class RoutingRule
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public bool IsEnabled { get; set; } = true;

        public RoutingAddressCondition SenderCondition { get; set; } = RoutingAddressCondition.InList;

        /// <summary>
        /// Both address lists default to empty arrays rather than null, and both conditions default
        /// to InList.
        /// </summary>
        public string[] SenderList { get; set; } = new string[] {};

        public RoutingAddressCondition RecipientCondition { get; set; } = RoutingAddressCondition.InList;

        public string[] RecipientList { get; set; } = new string[] {};

        public string ConnectorId { get; set; } = string.Empty;
    }
}
