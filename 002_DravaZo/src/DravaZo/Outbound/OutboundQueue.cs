/*
 * Keeps outbound mail per recipient domain and hands it out fairly under throttle limits. Enqueue
 * only appends to a locked pending list, and each dequeue first moves pending items into
 * per-domain MailQueues, keyed in _domainQueues and ordered in _domainRing. DequeueNext rotates
 * the ring so domains take turns, and every removal needs OutboundThrottle.TryAcquire to succeed.
 * Empty domain queues are pruned at most every 120 seconds, and ReleaseAll hands every remaining
 * item to DkimDispatcher.
 */
using System;
using System.Collections.Generic;
using DravaZo.Mime;
using DravaZo.Outbound;

internal class OutboundQueue
{
    private OutboundThrottle _throttle;
    private OutboundConfig _config;
    private string _serverName = string.Empty;
    private object _pendingLock = new object();
    private List<MailItem> _pendingItems = new List<MailItem>();
    private Dictionary<string, MailQueue> _domainQueues = new Dictionary<string, MailQueue>();
    private LinkedList<MailQueue> _domainRing = new LinkedList<MailQueue>();
    private DateTime _lastPruneTime = DateTime.UtcNow;

    public OutboundQueue(OutboundConfig config, OutboundThrottle throttle)
    {
        _throttle = throttle;
        _config = config;
        // With MX lookup, the throttle is keyed by the NotResolvedServer value instead of a real
        // host name.
        _serverName = _config.Server.UseDnsMx ? OutboundServer.NotResolvedServer : _config.Server.Server;
    }

    public void Enqueue(MailItem item)
    {
        lock (_pendingLock)
        {
            _pendingItems.Add(item);
        }
    }

    /// <summary>
    /// The pending list is copied and cleared under the lock, so the domain structures are filled
    /// outside it.
    /// </summary>
    private int MovePendingItems()
    {
        List<MailItem> pending = new List<MailItem>();
        lock (_pendingLock)
        {
            pending.AddRange(_pendingItems);
            _pendingItems.Clear();
        }

        foreach (MailItem item in pending)
        {
            AddToDomainQueue(item);
        }
        return pending.Count;
    }

    /// <summary>
    /// Items are grouped by their first recipient's domain. A new domain goes to the front of the
    /// ring, so the next DequeueNext looks at it first.
    /// </summary>
    private void AddToDomainQueue(MailItem item)
    {
        string domain = item.FirstRecipientDomain;
        if (!_domainQueues.ContainsKey(domain))
        {
            MailQueue queue = new MailQueue(domain);
            _domainQueues.Add(domain, queue);
            _domainRing.AddFirst(queue);
        }
        _domainQueues[domain].Enqueue(item);
    }

    /// <summary>
    /// Returns null when the domain has no queue, its queue is empty, or the throttle refuses.
    /// </summary>
    public MailItem TryDequeueDomain(string domain, bool isNewConnection)
    {
        MovePendingItems();
        if (!_domainQueues.ContainsKey(domain))
        {
            return null;
        }

        MailQueue queue = _domainQueues[domain];
        if (queue.PeekFirstItem() == null || !_throttle.TryAcquire(_serverName, domain, isNewConnection))
        {
            return null;
        }
        return queue.RemoveFirstItem();
    }

    public MailItem DequeueNext(bool isNewConnection)
    {
        MovePendingItems();
        MailItem item = null;
        if (_domainRing.Count == 0)
        {
            return item;
        }

        // Each domain is visited at most once per call. With ring a, b, c, a moves to the end and
        // is checked; if it is empty or throttled, b is tried next, and so on. The first item the
        // throttle accepts is removed and returned, and a single-node ring is not rotated.
        int total = _domainRing.Count;
        for (int i = 0; i < total; i++)
        {
            // rotate the domains so that each of them gets its turn.
            LinkedListNode<MailQueue> node = _domainRing.First;
            MailQueue queue = node.Value;
            if (node.Next != null)
            {
                _domainRing.RemoveFirst();
                _domainRing.AddLast(queue);
            }

            item = queue.PeekFirstItem();
            if (item != null)
            {
                if (!_throttle.TryAcquire(_serverName, item.FirstRecipientDomain, isNewConnection))
                {
                    item = null;
                }
                else
                {
                    item = node.Value.RemoveFirstItem();
                    break;
                }
            }
        }

        PruneIdleDomainsPeriodically();
        return item;
    }

    /// <summary>
    /// Limits pruning to once per 120 seconds, checked on each DequeueNext.
    /// </summary>
    private void PruneIdleDomainsPeriodically()
    {
        if (DateTime.UtcNow.Subtract(_lastPruneTime).TotalSeconds < 120)
        {
            return;
        }
        _lastPruneTime = DateTime.UtcNow;
        PruneIdleDomains();
    }

    public void PruneIdleDomains()
    {
        LinkedListNode<MailQueue> node = _domainRing.First;
        LinkedListNode<MailQueue> next;
        // next is read before Remove, since a removed node no longer links to the rest.
        for (; node != null; node = next)
        {
            next = node.Next;
            if (node.Value.Count == 0)
            {
                _domainRing.Remove(node);
                _domainQueues.Remove(node.Value.Name);
            }
        }
    }

    /// <summary>
    /// Skips the pending stage and goes straight into its domain queue.
    /// </summary>
    public void Requeue(MailItem item)
    {
        AddToDomainQueue(item);
    }

    private void ReleasePendingItems()
    {
        List<MailItem> pending = new List<MailItem>();
        lock (_pendingLock)
        {
            pending.AddRange(_pendingItems);
            _pendingItems.Clear();
        }

        foreach (MailItem item in pending)
        {
            DkimDispatcher.Submit(item);
        }
    }

    /// <summary>
    /// Submits each queue's snapshot, then clears the queues, the map and the ring so nothing is
    /// released twice.
    /// </summary>
    private void ReleaseDomainQueues()
    {
        foreach (string domain in _domainQueues.Keys)
        {
            MailQueue queue = _domainQueues[domain];
            foreach (MailItem item in queue.GetSnapshot())
            {
                DkimDispatcher.Submit(item);
            }
            queue.Clear();
        }
        _domainQueues.Clear();
        _domainRing.Clear();
    }

    public void ReleaseAll()
    {
        ReleasePendingItems();
        ReleaseDomainQueues();
    }
}
