/*
 * Holds one mail routing rule as plain settings: an id and name, an enabled flag, a condition and
 * address list for senders and for recipients, and the connector id to send to. Properties read
 * and write their fields directly with no checks.
 */
namespace DravaZo.Routing
{
    public class RoutingRule
    {
        private string m_Id;

        private string m_Name;

        private bool m_IsEnabled = true;

        /// <summary>
        /// Senders default to the InList condition, while the recipient condition below starts at
        /// the enum's zero value.
        /// </summary>
        private RoutingAddressCondition m_SenderCondition = RoutingAddressCondition.InList;

        /// <summary>
        /// Both address lists start as empty arrays rather than null; the setters store whatever
        /// array is given, including null.
        /// </summary>
        private string[] m_SenderList = new string[0];

        private RoutingAddressCondition m_RecipientCondition;

        private string[] m_ReceipientList = new string[0];

        private string m_ConnectorId = string.Empty;

        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        /// <summary>
        ///     是否启用。
        /// </summary>
        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            set { m_IsEnabled = value; }
        }

        /// <summary>
        ///     发件人状态。
        /// </summary>
        public RoutingAddressCondition SenderCondition
        {
            get { return m_SenderCondition; }
            set { m_SenderCondition = value; }
        }

        /// <summary>
        ///     发件人列表。
        /// </summary>
        public string[] SenderList
        {
            // The stored array itself is returned, so changing its elements changes the rule.
            get { return m_SenderList; }
            set { m_SenderList = value; }
        }

        /// <summary>
        ///     获取收件人状态。
        /// </summary>
        public RoutingAddressCondition RecipientCondition
        {
            get { return m_RecipientCondition; }
            set { m_RecipientCondition = value; }
        }

        /// <summary>
        ///     获取收件人列表。
        /// </summary>
        public string[] RecipientList
        {
            get { return m_ReceipientList; }
            set { m_ReceipientList = value; }
        }

        /// <summary>
        ///     获取要发送到的已配置SMTP服务器。
        /// </summary>
        public string ConnectorId
        {
            get { return m_ConnectorId; }
            set { m_ConnectorId = value; }
        }
    }
}
