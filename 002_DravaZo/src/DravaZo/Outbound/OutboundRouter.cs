/*
 * Runs a background thread that takes ready mail items from DkimDispatcher and splits their
 * recipients into three groups: recipients matched by an enabled routing rule, local mailbox
 * users, and remote recipients. Each group is forked into new mail items, which are journaled as
 * categorized and handed on: local drops go to LocalDeliveryQueue, the rest go to
 * OutboundConnectorManager under a send connector id. Remote connectors come from an address-space
 * table built by Configure, with cost-weighted round-robin among connectors sharing a key. Items
 * whose connector cannot be found or refuses them are failed permanently with a DSN request
 * queued. The static padlock serializes configuration, control flags and connector lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DravaZo.Mime;
using DravaZo.Outbound;
using DravaZo.Routing;

/// <summary>
/// One connector's slot in a routing list. Cost is its weight in the round-robin, and Usage counts
/// how many picks it has had in the current round.
/// </summary>
class ConnectorEntry
{
    public string ConnectorName
    {
        get { return connectorName; }
        private set { connectorName = value; }
    }

    private string connectorName;

    public string ConnectorId
    {
        get { return connectorId; }
        private set { connectorId = value; }
    }

    private int cost = 1;

    public int Cost
    {
        get { return cost; }
        set { cost = value; }
    }

    private int usage = 0;

    public int Usage
    {
        get { return usage; }
        set { usage = value; }
    }
    private string connectorId;

    public ConnectorEntry(string connectorId, string connectorName, int cost)
    {
        this.ConnectorId = connectorId;
        this.ConnectorName = connectorName;
        // A cost of 0 or below becomes 1, so such an entry is still picked once per round through
        // Usage < Cost rather than only through the reset.
        this.Cost = cost > 0 ? cost : 1;
        this.Usage = 0;
    }
}

class OutboundRouter
{
    /// <summary>
    /// Maps an exact domain ("a.com") or a dotted suffix (".a.com") to the connectors serving it,
    /// compared case-insensitively. DefaultItems holds the connectors registered for "*".
    /// </summary>
    private Dictionary<string, List<ConnectorEntry>> TryMatchItems = new Dictionary<string, List<ConnectorEntry>>(StringComparer.OrdinalIgnoreCase);
    private List<ConnectorEntry> DefaultItems = new List<ConnectorEntry>();

    /// <summary>
    /// Reloaded from RoutingRuleStore at the start of each Categorize call and read only on the
    /// router thread.
    /// </summary>
    private RoutingRule[] sortedRoutingRules;

    private bool loop;
    private bool pause;
    /// <summary>
    /// Cleared while the tables are rebuilt and set once Configure finishes. The worker idles until
    /// it is true, so no mail is categorized before the first Configure.
    /// </summary>
    private bool isInitialized;

    /// <summary>
    /// Double-checked lazy creation; the outer null test skips the lock once the instance exists.
    /// </summary>
    static OutboundRouter Instance
    {
        get
        {
            if (outboundRouter == null)
            {
                lock (OutboundRouter.padlock)
                {
                    if (outboundRouter == null)
                    {
                        outboundRouter = new OutboundRouter();
                    }
                }
            }
            return outboundRouter;
        }
    }
    static readonly object padlock = new object();
    static OutboundRouter outboundRouter = null;

    public static void Start()
    {
        SmtpSessionLogger log = ThreadLogManager.CurrentSession;
        lock (padlock)
        {
            try
            {
                OutboundRouter.Instance._Start();
            }
            catch (Exception exp)
            {
                log.LogError(exp);
            }
        }
    }

    private void _Start()
    {
        this.loop = true;
        this.pause = false;
        // Each call starts another worker thread looping in EntryProc. The flags are fields of the
        // one instance, so Pause and Resume affect every thread started this way.
        Thread thread = new Thread(this.EntryProc);
        thread.Start();
    }

    public static void Pause()
    {
        lock (padlock)
        {
            // Only sets a flag. EntryProc notices it on its next pass, within about 50 ms, and an
            // item already being categorized finishes first.
            OutboundRouter.Instance.pause = true;
        }
    }

    public static void Resume()
    {
        lock (padlock)
        {
            OutboundRouter.Instance.pause = false;
        }
    }

    /// <summary>
    /// Polls with 50 ms sleeps whenever it is paused, unconfigured or out of ready items. An
    /// exception from one item is logged, and the loop moves on without retrying that item here.
    /// </summary>
    private void EntryProc()
    {
        while (this.loop)//服务开启
        {
            if (this.pause)//暂停发送
            {
                Thread.Sleep(50);
                continue;
            }

            if (!this.isInitialized)//没有初始化配置信息或者路由
            {
                Thread.Sleep(50);
                continue;
            }

            MailItem mailItem = DkimDispatcher.TakeReady();
            if (mailItem == null)
            {
                Thread.Sleep(50);
                continue;
            }

            try
            {
                Categorize(mailItem);
            }
            catch (Exception ex)
            {
                ThreadLogManager.CurrentSession.LogError(ex);
            }
            // Drops the per-thread log session after each item, so the next item starts a fresh
            // one.
            ThreadLogManager.RemoveThreadSession();
        }
    }

    public static void Configure(OutboundConfig[] connectors)
    {
        lock (padlock)
        {
            OutboundRouter.Instance._Configure(connectors);
        }
    }

    void _Configure(OutboundConfig[] connectors)
    {
        // Clearing first also drops isInitialized, so the worker waits until the new table is
        // complete. The caller's lock keeps lookups from seeing a half-built table.
        this.ClearRoutingInfo();

        // Connectors are registered in array order. That order becomes the order inside each
        // address-space list and so decides who is picked first in the round-robin.
        foreach (OutboundConfig outboundConnectorConfig in connectors)
        {
            this.UpdateRoutingInfo(
                    outboundConnectorConfig.Id,
                    outboundConnectorConfig.Name,
                    outboundConnectorConfig.Cost, 
                    outboundConnectorConfig.AddressSpace);
        }

        this.isInitialized = true;

        this.OutputRoutingRuleDebugs();
    }

    /// <summary>
    /// Logs each "*" entry, then each address-space entry, with its connector id and cost.
    /// </summary>
    private void OutputRoutingRuleDebugs()
    {
        SmtpSessionLogger log = ThreadLogManager.CurrentSession;
        foreach (ConnectorEntry connectorItem in DefaultItems)
        {
            log.LogDebug(string.Format("AddressSpace: *, ConnectorId: {0}, Cost: {1}", connectorItem.ConnectorId, connectorItem.Cost));
        }

        foreach (string addressSpace in TryMatchItems.Keys)
        {
            foreach (ConnectorEntry connectorItem in TryMatchItems[addressSpace])
            {
                log.LogDebug(string.Format("AddressSpace: {0}, ConnectorId: {1}, Cost: {2}", addressSpace, connectorItem.ConnectorId, connectorItem.Cost));
            }
        }

    }

    #region Public Category Helper

    string FindSendConnectorIdByAddressSpace(string addressSpace)
    {
        // Takes the same lock as Configure because lookup both reads the tables and changes Usage
        // counters.
        lock (padlock)
        {
            return this._FindSendConnectorIdByAddressSpace(addressSpace);
        }
    }

    /// <summary>
    /// Tries the exact domain, then each dotted suffix from longest to shortest, then the "*" list.
    /// For "mx.a.com" the keys tried are "mx.a.com", ".a.com" and ".com", then the defaults.
    /// Returns null when no key matches and no "*" connector exists.
    /// </summary>
    string _FindSendConnectorIdByAddressSpace(string addressSpace)
    {
        //Hit
        if (TryMatchItems.ContainsKey(addressSpace))
        {
            return this.GetSendeConnectorIdWithCostFirst(TryMatchItems[addressSpace]);
        }

        //Recursive by dot to scan the parent domain matching
        int idxDot = -1, searchStartIndex = 0;
        while ((idxDot = addressSpace.IndexOf('.', searchStartIndex)) != -1)
        {
            // The substring keeps its leading dot, so here only suffix keys such as ".a.com" can
            // match. A bare "a.com" entry never serves "x.a.com".
            string parentDomain = addressSpace.Substring(idxDot);

            if (TryMatchItems.ContainsKey(parentDomain))
            {
                return this.GetSendeConnectorIdWithCostFirst(TryMatchItems[parentDomain]);
            }

            searchStartIndex = idxDot + 1;
        }

        return this.GetSendeConnectorIdWithCostFirst(DefaultItems);
    }

    /// <summary>
    /// Weighted round-robin: the first entry whose Usage is below its Cost is picked and charged
    /// one use. Once every entry is used up, all counters reset and the first entry is picked with
    /// Usage 1. With A at cost 2 and B at cost 1, the picks run A, A, B, A, A, B. An empty list
    /// yields null.
    /// </summary>
    string GetSendeConnectorIdWithCostFirst(IEnumerable<ConnectorEntry> sendConnectorItems)
    {
        //Scan

        foreach (ConnectorEntry item in sendConnectorItems)
        {
            if (item.Usage < item.Cost)
            {
                item.Usage = item.Usage + 1;
                return item.ConnectorId;
            }
        }

        //Reset
        string theFirstSendConnector = null;
        foreach (ConnectorEntry item in sendConnectorItems)
        {
            if (string.IsNullOrEmpty(theFirstSendConnector))
            {
                theFirstSendConnector = item.ConnectorId;
                item.Usage = 1;
            }
            else
            {
                item.Usage = 0;
            }
        }

        return theFirstSendConnector;
    }

    private void ClearRoutingInfo()
    {
        this.isInitialized = false;
        this.TryMatchItems.Clear();
        this.DefaultItems.Clear();
    }

    /// <summary>
    /// Each accepted pattern gets its own ConnectorEntry, so a connector listed under several keys
    /// keeps a separate Usage counter per key. Duplicates are filtered case-insensitively only
    /// within this connector's array. Other connectors can share a key and are appended after it.
    /// </summary>
    private void UpdateRoutingInfo(string sendConnectorId, string sendConnectorName, int sendConnectorCost, string[] targetAddressSpace)
    {
        if (targetAddressSpace == null || targetAddressSpace.Length == 0)
        {
            return;
        }

        HashSet<string> filterDuplicateSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string addressSpaceItem in targetAddressSpace)
        {
            if (string.IsNullOrEmpty(addressSpaceItem))
                continue;

            if (filterDuplicateSet.Contains(addressSpaceItem))
                continue;

            filterDuplicateSet.Add(addressSpaceItem);

            // A lone "*" adds the connector to the fallback list used when no domain key matches.
            if (addressSpaceItem.Length == 1 && addressSpaceItem[0] == '*')//*
            {
                DefaultItems.Add(new ConnectorEntry(sendConnectorId, sendConnectorName, sendConnectorCost));
                continue;
            }

            // "*.a.b.com" registers "a.b.com" for the domain itself and ".a.b.com" for its
            // subdomains. The bare domain is skipped if this connector's array already listed it,
            // and a later plain "a.b.com" is skipped by the set check above.
            if (addressSpaceItem.StartsWith("*."))//*.a.b.com
            {
                string subItem = addressSpaceItem.Substring(2);
                string selftItem = addressSpaceItem.Substring(1);

                if (!filterDuplicateSet.Contains(subItem))
                {
                    filterDuplicateSet.Add(subItem);
                    if (!TryMatchItems.ContainsKey(subItem))
                    {
                        TryMatchItems.Add(subItem, new List<ConnectorEntry>());
                    }
                    TryMatchItems[subItem].Add(new ConnectorEntry(sendConnectorId, sendConnectorName, sendConnectorCost));
                }

                if (!TryMatchItems.ContainsKey(selftItem))
                {
                    TryMatchItems.Add(selftItem, new List<ConnectorEntry>());
                }

                TryMatchItems[selftItem].Add(new ConnectorEntry(sendConnectorId, sendConnectorName, sendConnectorCost));
            }
            else
            {
                if (!TryMatchItems.ContainsKey(addressSpaceItem))
                {
                    TryMatchItems.Add(addressSpaceItem, new List<ConnectorEntry>());
                }

                TryMatchItems[addressSpaceItem].Add(new ConnectorEntry(sendConnectorId, sendConnectorName, sendConnectorCost));
            }
        }
    }

    #endregion

    // Enqueue one by one
    void CategorizeSendConnectorDeliver(string sendConnectorId, MailItem mailItem)
    {
        // Stamps every recipient with the connector id and Categorized status and journals them
        // before submitting. If the submission is refused, all recipients of this item are then
        // failed permanently.
        SmtpSessionLogger log = ThreadLogManager.CurrentSession;
        log.LogDebug(string.Format("Submit current MailItem to Send Connector {0} ...", sendConnectorId));

        //Set the Recipient SendConnector property
        foreach (EnvelopeRecipient recipient in mailItem.Recipients)
        {
            recipient.SendConnector = sendConnectorId;
            recipient.DeliveryStatus = RecipientDeliveryStatus.Categorized;
        }

        //Update recipient status
        JournalService.CompleteRecipients(mailItem.Recipients.ToArray());

        if (!OutboundConnectorManager.TrySubmitMail(sendConnectorId, mailItem))
        {
            //Failed to submit, return NDR immedately
            FailNoSendConnector(mailItem);
        }
    }

    // Enqueue one by one
    private void CategorizeRemoteDeliver(MailItem mailItem)
    {
        // Routes a single-recipient fork by the domain of its first recipient.
        this.CategorizeRemoteDeliver(mailItem.FirstRecipientDomain, mailItem);
    }

    // Enqueue one by one
    private void CategorizeRemoteDeliver(string addressSpace, MailItem mailItem)
    {
        SmtpSessionLogger log = ThreadLogManager.CurrentSession;

        string sendConnectorId = this.FindSendConnectorIdByAddressSpace(addressSpace);
        // A null id means no domain key matched and no "*" connector is configured.
        if (sendConnectorId == null)
        {
            log.LogDebug("Failed to find Send Connector, return ...");

            //Bad message, return back immedately
            this.FailNoSendConnector(mailItem);
            return;
        }

        this.CategorizeSendConnectorDeliver(sendConnectorId, mailItem);
    }

    /// <summary>
    /// Each recipient is marked permanently failed with a 550 reply attributed to localhost,
    /// journaled, and given its own failure DSN request. An item with three recipients therefore
    /// queues three DSN contexts.
    /// </summary>
    private void FailNoSendConnector(MailItem mailItem)
    {
        //Update recipient status
        foreach (EnvelopeRecipient recipient in mailItem.Recipients)
        {
            recipient.DeliveryStatus = RecipientDeliveryStatus.PermantFail;
   
            string errorMessage = "550 5.5.0 Requested action not taken: no available send connector found.\r\n";

            recipient.DeliveryAttempts++;
            recipient.LastAttemptTime = DateTime.UtcNow;
            recipient.ServerResponse = errorMessage;
            recipient.RemoteServer = "localhost";

            JournalService.CompleteRecipient(recipient);

            SmtpResponse response = new SmtpResponse(errorMessage, "localhost");
            RecipientSmtpResult recipientDeliveryResult = new RecipientSmtpResult(recipient, response, true);

            this.ReturnNDR(recipientDeliveryResult, mailItem, DsnTypeRequested.Failure);
        }
    }

    /// <summary>
    /// Treats a recipient that asked for nothing as asking for failure notices, then tests whether
    /// every bit of queryingDsn is set. With requestedDsn None and Failure as the query the result
    /// is true; with Delay requested only, the result is false.
    /// </summary>
    private bool IsDsnNeeded(DsnTypeRequested requestedDsn, DsnTypeRequested queryingDsn)
    {
        DsnTypeRequested actualDsn = requestedDsn;
        if (requestedDsn == DsnTypeRequested.None)
        {
            actualDsn = DsnTypeRequested.Failure;
        }

        return (actualDsn & queryingDsn) == queryingDsn;
    }

    private void ReturnNDR(RecipientSmtpResult remoteSmtpResult, MailItem mailItem, DsnTypeRequested dsnTypeQuerying)
    {
        DsnTypeRequested dsnType = dsnTypeQuerying;

        //Check the DSN Conditions
        if (mailItem.ReturnPath == RoutingAddress.NullReversePath)
        {
            dsnType = DsnTypeRequested.Never;
        }
        else if (!IsDsnNeeded(remoteSmtpResult.Recipient.RequestedDsn, dsnTypeQuerying))
        {
            dsnType = DsnTypeRequested.Never;
        }

        //Check the DSN format
        DsnFormatRequested dsnFormat = DsnFormatRequested.Headers;
        // Defaults to headers-only when the message gave no return format.
        if (mailItem.DsnFormat != DsnFormatRequested.None)
        {
            dsnFormat = mailItem.DsnFormat;
        }

        //Queue the DSN request
        SharedQueue.Enqueue(new DsnContext
        {
            SenderAddress = new OutboundDeliveryConfig().PostMaster,
            RecipientResult = remoteSmtpResult,
            OriginalMessage = mailItem,
            NotifyType = dsnType,
            Format = dsnFormat
        });
    }

    /// <summary>
    /// Tags recipients with a fixed local connector name, journals them as Categorized, then queues
    /// the item for local delivery. No connector lookup is involved.
    /// </summary>
    private void CategorizeLocalDeliver(MailItem mailItem)
    {
        foreach (EnvelopeRecipient recipient in mailItem.Recipients)
        {
            recipient.SendConnector = "[Local-Delivery-Connector]";
            recipient.DeliveryStatus = RecipientDeliveryStatus.Categorized;
        }

        JournalService.CompleteRecipients(mailItem.Recipients.ToArray());

        LocalDeliveryQueue.EnqueueLocal(mailItem);
    }

    /// <summary>
    /// Returns the first enabled rule, in the store's order, whose sender and recipient conditions
    /// both hold, or null. A rule with RecipientCondition None matches any non-local recipient once
    /// its sender condition passes.
    /// </summary>
    private RoutingRule GetRoutingRuleOfRecipient(MailItem mailItem, EnvelopeRecipient recipient, bool isLocalRecipient)
    {
        foreach (RoutingRule rule in this.sortedRoutingRules)
        {
            if (!rule.IsEnabled)
            {
                continue;
            }

            //Local recipients only follow rules with a recipient list
            if (isLocalRecipient
                && (rule.RecipientCondition == RoutingAddressCondition.None || rule.RecipientList == null || rule.RecipientList.Length == 0))
            {
                continue;
            }

            // The sender matches when either the envelope return path or the Sender value matches
            // a pattern. With SenderCondition None this stays false, and neither sender test below
            // applies.
            bool senderInList = rule.SenderCondition != RoutingAddressCondition.None && (IsAddressInList(mailItem.ReturnPath.ToString(), rule.SenderList)
                || IsAddressInList(mailItem.Sender.ToString(), rule.SenderList));
            if (rule.SenderCondition == RoutingAddressCondition.InList && !senderInList)
            {
                continue;
            }
            if (rule.SenderCondition == RoutingAddressCondition.NotInList && senderInList)
            {
                continue;
            }

            if (rule.RecipientCondition == RoutingAddressCondition.None)
            {
                return rule;
            }

            bool recipientInList = IsAddressInList(recipient.Address.ToString(), rule.RecipientList);
            if (rule.RecipientCondition == RoutingAddressCondition.InList && !recipientInList)
            {
                continue;
            }
            if (rule.RecipientCondition == RoutingAddressCondition.NotInList && recipientInList)
            {
                continue;
            }

            return rule;
        }

        return null;
    }

    /// <summary>
    /// Runs a case-insensitive wildcard test against each pattern. A null list matches nothing, so
    /// a NotInList condition with no list passes every address.
    /// </summary>
    private bool IsAddressInList(string address, string[] patterns)
    {
        if (patterns == null)
        {
            return false;
        }

        foreach (string pattern in patterns)
        {
            if (WildcardMatcher.IsMatchIgnoreCase(address, pattern))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A rule match takes precedence over locality, so a local user matched by a rule goes to that
    /// rule's connector. The groups are dispatched in a fixed order: drop, remote, rule-based. Each
    /// group forks its own items from the original.
    /// </summary>
    private void Categorize(MailItem mailItem)
    {
        EnvelopeRecipientCollection localOutboundConnectorRecipients = new EnvelopeRecipientCollection();
        EnvelopeRecipientCollection localDropConnectorRecipients = new EnvelopeRecipientCollection();
        EnvelopeRecipientCollection remoteOutboundConnectorRecipients = new EnvelopeRecipientCollection();

        SmtpSessionLogger log = ThreadLogManager.CurrentSession;
        log.NeedSession = true;
        log.LogDebug(string.Format("Start to categorize {0} recipients ...", mailItem.Recipients.Count));

        // Reloading for each message picks up rule changes without restarting the router.
        this.sortedRoutingRules = RoutingRuleStore.GetAllRules();

        //Step 1. classify recipients to Local Drop Connector, Local Outbound Connector and Remote Outbound Connector
        foreach (EnvelopeRecipient recipient in mailItem.Recipients)
        {
            bool isLocalRecipient = true;
            // A recipient counts as local only if its domain is accepted and its local part is a
            // known user there. An accepted domain with an unknown user is treated as remote.
            if (!AcceptedDomainProvider.ContainsDomain(recipient.Address.DomainPart)
                || !AcceptedDomainProvider.IsLocalUser(recipient.Address.LocalPart, recipient.Address.DomainPart))
            {
                isLocalRecipient = false;
            }

            //Step 1.1 check send connector setting
            RoutingRule rule = GetRoutingRuleOfRecipient(mailItem, recipient, isLocalRecipient);

            //Step 1.2 classify
            if (rule != null)
            {
                // Stores the rule's connector on the recipient; CategorizeSendConnectorDeliver
                // later reads it back per recipient.
                recipient.SendConnector = rule.ConnectorId;
                localOutboundConnectorRecipients.Add(recipient);
            }
            else if (isLocalRecipient)
            {
                localDropConnectorRecipients.Add(recipient);
            }
            else
            {
                remoteOutboundConnectorRecipients.Add(recipient);
            }
        }

        if (localDropConnectorRecipients.Count > 0)
        {
            this.CategorizeDropDeliver(mailItem, localDropConnectorRecipients);
        }

        if (remoteOutboundConnectorRecipients.Count > 0)
        {
            this.CategorizeRemoteDeliver(mailItem, remoteOutboundConnectorRecipients);
        }

        if (localOutboundConnectorRecipients.Count > 0)
        {
            this.CategorizeSendConnectorDeliver(mailItem, localOutboundConnectorRecipients);
        }
    }

    //Enqueue to Drop Connector
    private void CategorizeDropDeliver(MailItem mailItem, EnvelopeRecipientCollection recipients)
    {
        SmtpSessionLogger log = ThreadLogManager.CurrentSession;

        // A single recipient is forked directly. Otherwise recipients are grouped by domain,
        // case-insensitively, and each group is cut into items of at most 20 recipients, so 45
        // recipients in one domain yield items of 20, 20 and 5.
        if (recipients.Count == 1)
        {
            MailItem newMailItem = mailItem.Fork(recipients[0]);

            this.CategorizeLocalDeliver(newMailItem);
            return;
        }

        Dictionary<string, EnvelopeRecipientCollection> recipientGroups = new Dictionary<string, EnvelopeRecipientCollection>(StringComparer.OrdinalIgnoreCase);
        foreach (EnvelopeRecipient recipient in recipients)
        {
            if (!recipientGroups.ContainsKey(recipient.Address.DomainPart))
            {
                recipientGroups[recipient.Address.DomainPart] = new EnvelopeRecipientCollection();
            }

            recipientGroups[recipient.Address.DomainPart].Add(recipient);
        }

        foreach (string domain in recipientGroups.Keys)
        {
            log.LogDebug(string.Format("Start to categorize local recipients in {0} ...", domain));

            EnvelopeRecipientCollection targetRecipients = recipientGroups[domain];

            // Batch to fork a new MailItem when meet the Drop-Connector-RecipientsPerMessage
            EnvelopeRecipientCollection batch = new EnvelopeRecipientCollection();
            int recipientCount = 0;
            int dropPerMessage = 20;

            for (int idx = 0; idx < targetRecipients.Count; idx++)
            {
                log.LogDebug(string.Format("{0} categorized", targetRecipients[idx].Address.ToString()));

                batch.Add(targetRecipients[idx]);
                recipientCount++;

                if (recipientCount >= dropPerMessage)
                {
                    log.LogDebug(string.Format("Recipient reaches {0}, fork a new MailItem and submit existed to local ...", dropPerMessage));

                    MailItem newMailItem = mailItem.Fork(batch);

                    this.CategorizeLocalDeliver(newMailItem);

                    recipientCount = 0;
                    // A new batch collection is started after each fork instead of clearing the
                    // one just passed to Fork.
                    batch = new EnvelopeRecipientCollection();
                }
            }

            // Submits the final partial batch; this is skipped when the group size was an exact
            // multiple of 20.
            if (batch.Count > 0)
            {
                log.LogDebug(string.Format("Total {0} recipients, fork a new MailItem and submit to local ...", batch.Count));

                MailItem newMailItem = mailItem.Fork(batch);

                this.CategorizeLocalDeliver(newMailItem);
            }
        }
    }

    // Enqueue to SMTP Connector
    private void CategorizeRemoteDeliver(MailItem mailItem, EnvelopeRecipientCollection recipients)
    {
        SmtpSessionLogger log = ThreadLogManager.CurrentSession;

        // Forks one item per recipient domain, so each fork is routed by its own domain's
        // connector. A single recipient takes the FirstRecipientDomain path instead.
        if (recipients.Count == 1)
        {
            MailItem newMailItem = mailItem.Fork(recipients[0]);

            this.CategorizeRemoteDeliver(newMailItem);
            return;
        }

        //Category recipients by domain part
        Dictionary<string, EnvelopeRecipientCollection> recipientGroups = new Dictionary<string, EnvelopeRecipientCollection>(StringComparer.OrdinalIgnoreCase);
        foreach (EnvelopeRecipient recipient in recipients)
        {
            if (!recipientGroups.ContainsKey(recipient.Address.DomainPart))
            {
                recipientGroups[recipient.Address.DomainPart] = new EnvelopeRecipientCollection();
            }

            recipientGroups[recipient.Address.DomainPart].Add(recipient);
        }

        foreach (string domain in recipientGroups.Keys)
        {
            log.LogDebug(string.Format("Start to categorize remote recipients in {0} ...", domain));

            EnvelopeRecipientCollection targetRecipients = recipientGroups[domain];

            log.LogDebug(string.Format("Total {0} recipients, fork a new MailItem and submit to remote ...", targetRecipients.Count));

            MailItem newMailItem = mailItem.Fork(targetRecipients);

            this.CategorizeRemoteDeliver(domain, newMailItem);
        }
    }

    // Enqueue to SMTP Connector
    private void CategorizeSendConnectorDeliver(MailItem mailItem, EnvelopeRecipientCollection recipients)
    {
        // Forks one item per recipient, since rule-matched recipients can carry different
        // connector ids.
        foreach (EnvelopeRecipient recipient in recipients)
        {
            MailItem newMailItem = mailItem.Fork(recipient);

            this.CategorizeSendConnectorDeliver(recipient.SendConnector, newMailItem);
        }
    }
}
