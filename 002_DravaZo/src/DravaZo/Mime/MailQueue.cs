/*
 * Keeps mail items in a linked list sorted by NextDeliveryTime, so the head is the earliest-due
 * item. Enqueue inserts by scanning from the tail. PeekFirstItem hands out the head only when it
 * is due, or when it is a lone aborted recipient, and it throws away heads whose recipients were
 * all aborted. RemoveFirstItem takes that head off once the caller has handled it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravaZo.Mime;

class MailQueue
{
    private readonly string name;

    public string Name
    {
        get { return name; }
    }

    public int Capacity
    {
        get { return capacity; }
        set { capacity = value; }
    }

    public int Count
    {
        get { return items.Count; }
    }

    // Ordered by NextDeliveryTime
    private LinkedList<MailItem> items = new LinkedList<MailItem>();

    private int capacity = 100;

    public MailQueue(string name)
    {
        this.name = name;
    }

    public void Enqueue(MailItem mailItem)
    {
        DateTime nextDeliveryTime = mailItem.NextDeliveryTime;
        // Walks backwards and inserts after the first node with a strictly earlier time, so a new
        // item goes ahead of items with an equal time. For example, [1,3,5] plus a new 3 gives
        // [1,new 3,3,5]. If no node is earlier, the item becomes the head.
        for (LinkedListNode<MailItem> node = items.Last; node != null; node = node.Previous)
        {
            if (nextDeliveryTime > node.Value.NextDeliveryTime)
            {
                items.AddAfter(node, mailItem);
                return;
            }
        }

        items.AddFirst(mailItem);
    }

    public void Clear()
    {
        items.Clear();
    }

    public MailItem PeekFirstItem()
    {
        // Loops so that a head left with no recipients by SkipAbortedRecipients is removed and the
        // next head is examined in turn. Returns null when the list is empty or the head is not
        // yet due.
        while (true)
        {
            MailItem mailItem = PeekReady();
            if (mailItem == null)
            {
                return mailItem;
            }

            SkipAbortedRecipients(mailItem);

            if (mailItem.Recipients.Count > 0)
            {
                return mailItem;
            }

            items.RemoveFirst();
        }
    }

    private void SkipAbortedRecipients(MailItem mailItem)
    {
        EnvelopeRecipientCollection abortedRecipients = mailItem.SkipAbortedRecipients();

        JournalService.CompleteRecipients(abortedRecipients.ToArray());

        foreach (EnvelopeRecipient recipient in abortedRecipients)
        {
            JournalService.DeleteRecipient(recipient);
        }
    }

    private MailItem PeekReady()
    {
        if (items.Count == 0)
        {
            return null;
        }

        MailItem mailItem = items.First.Value;

        // A lone aborted recipient is returned even before its delivery time, so PeekFirstItem can
        // purge it at once.
        if (mailItem.Recipients.Count == 1 && mailItem.Recipients[0].DeliveryStatus == RecipientDeliveryStatus.Aborted)
        {
            return mailItem;
        }

        if (mailItem.NextDeliveryTime > DateTime.UtcNow)
        {
            return null;
        }

        return mailItem;
    }

    public MailItem RemoveFirstItem()
    {
        // Requires a non-empty queue, so callers peek first.
        MailItem mailItem = items.First.Value;
        items.RemoveFirst();
        return mailItem;
    }

    public MailItem[] GetSnapshot()
    {
        return items.ToArray();
    }
}
