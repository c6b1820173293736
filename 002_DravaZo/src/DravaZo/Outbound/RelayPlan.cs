using DravaZo.Mime;
using DravaZo.Outbound;

/// <summary>
/// Servers selected to relay a mail item
/// </summary>
internal class RelayPlan
{
    private readonly OutboundServer[] _servers;
    private readonly MailItem _mailItem;

    /// <summary>
    /// Servers to relay to
    /// </summary>
    public OutboundServer[] Servers
    {
        get { return _servers; }
    }

    /// <summary>
    /// Mail item to relay
    /// </summary>
    public MailItem MailItem
    {
        get { return _mailItem; }
    }

    /// <summary>
    /// Both values are kept as passed, and the array is not copied, so later changes the caller
    /// makes to it show through Servers.
    /// </summary>
    public RelayPlan(OutboundServer[] servers, MailItem mailItem)
    {
        _servers = servers;
        _mailItem = mailItem;
    }
}
