/*
 * Records received mail items in the mail queue database, the queue viewer database and the
 * journal store, and rebuilds pending delivery work from stored items at startup.
 * InitializeProviders sets up those three stores, which the other methods read and write.
 * JournalMessage and ResumeMailItem share one hand-off: persist the item, enqueue it in
 * QueueDatabase, then submit it to DkimDispatcher. LoadQueue runs on its own thread. It drops
 * stored items whose message file is gone or whose recipients are all aborted, and resumes the
 * rest. Completing a recipient writes its state to both databases and then journals it together
 * with its parent mail item.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DravaZo.Log;
using DravaZo.Mime;

/// <summary>
/// Journals mail items and recipients and restores the queue on startup
/// </summary>
internal class JournalService
{
    /// <summary>
    /// Initializes journal and queue storage
    /// </summary>
    public static void InitializeProviders()
    {
        // The logger is the current thread's session, so these lines go to whatever session the
        // calling thread holds.
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
        logger.LogInfo("* Initialize Journal Provider");
        JournalStore.Initialize();
        logger.LogInfo("* Initialize QueueViewer");
        QueueDatabase.Initialize();
        logger.LogInfo("* Initialize QueueDB");
        MailQueueDatabase.Initialize();
    }

    /// <summary>
    /// Loads uncompleted messages in a background thread
    /// </summary>
    public static void StartQueueLoad()
    {
        Thread thread = new Thread(new ThreadStart(LoadQueue));
        thread.Start();
    }

    /// <summary>
    /// Stores a received mail item and hands it over for delivery
    /// </summary>
    public static void JournalMessage(MailItem mailItem)
    {
        // The undelivered count starts at the full recipient count; for example, 3 recipients give
        // 3.
        mailItem.UndeliveredRecipients = mailItem.Recipients.Count;
        // Headers are parsed before saving, so Sender, MessageId, Subject and the configured
        // headers are stored with the item.
        LoadMessageHeaders(mailItem);
        SetReceivedTime(mailItem);
        // The item is saved before it is queued and submitted, so LoadQueue can find it again
        // after a restart.
        MailQueueDatabase.SaveMailItem(mailItem);
        QueueDatabase.EnqueueMail(mailItem);
        DkimDispatcher.Submit(mailItem);
    }

    public static void DeleteRecipient(EnvelopeRecipient recipient)
    {
        MailQueueDatabase.DeleteRecipient(recipient);
    }

    public static void AbortRecipients(long[] recipientIds)
    {
        MailQueueDatabase.AbortRecipients(recipientIds);
    }

    /// <summary>
    /// Stores the final state of a recipient
    /// </summary>
    public static void CompleteRecipient(EnvelopeRecipient recipient)
    {
        MailQueueDatabase.UpdateRecipient(recipient);
        QueueDatabase.UpdateRecipient(recipient);
        // The parent item is looked up by the recipient's MailId, so the journal entry carries the
        // message details.
        JournalStore.RecordRecipient(MailQueueDatabase.FindMailItemById(recipient.MailId), recipient);
    }

    /// <summary>
    /// Stores the final state of recipients of the same mail item
    /// </summary>
    public static void CompleteRecipients(EnvelopeRecipient[] recipients)
    {
        // Null or empty input writes nothing. Otherwise recipients[0].MailId picks the mail item
        // for the whole array, so every entry is expected to belong to that one item.
        if (recipients == null || recipients.Length == 0)
            return;

        MailQueueDatabase.UpdateRecipients(recipients);
        QueueDatabase.UpdateRecipients(recipients);
        JournalStore.RecordRecipients(MailQueueDatabase.FindMailItemById(recipients[0].MailId), recipients);
    }

    private static void SetReceivedTime(MailItem mailItem)
    {
        mailItem.ReceivedTime = DateTime.UtcNow;
        foreach (EnvelopeRecipient recipient in mailItem.Recipients)
        {
            // Each recipient reads DateTime.UtcNow separately, so its time can differ slightly
            // from the item's.
            recipient.ReceivedTime = DateTime.UtcNow;
        }
    }

    private static void LoadQueue()
    {
        SmtpSessionLogger logger = ThreadLogManager.CurrentSession;
        logger.ConsoleLogEnabled = true;
        logger.LogInfo("* Loading uncompleted messages from queue ...");

        MailItem[] mailItems = MailQueueDatabase.LoadMailItems();
        logger.LogInfo(string.Format("* Checking {0} items ...", mailItems.Length));

        int validCount = 0;
        foreach (MailItem mailItem in mailItems)
        {
            // Message file is gone
            if (!File.Exists(mailItem.GetLocalFilePath()))
            {
                MailQueueDatabase.DeleteMailItem(mailItem);
            }
            else
            {
                MailQueueDatabase.LoadMailRecipients(mailItem);
                LoadMessageHeaders(mailItem);
                // Aborted recipients are removed before the count check. For example, 2 recipients
                // that were both aborted leave a count of 0, and the item is deleted.
                RemoveAbortedRecipients(mailItem);

                if (mailItem.UndeliveredRecipients == 0)
                {
                    MailQueueDatabase.DeleteMailItem(mailItem);
                }
                else
                {
                    validCount++;
                    ResumeMailItem(mailItem);
                }
            }
        }

        logger.LogInfo(string.Format("* Total valid {0} items loaded.", validCount));
        // Drops the logging session this background thread used.
        ThreadLogManager.RemoveThreadSession();
    }

    private static void ResumeMailItem(MailItem mailItem)
    {
        if (mailItem.Recipients.Count == 0)
            return;

        // Persists the count left by RemoveAbortedRecipients before the item is queued again.
        MailQueueDatabase.UpdateUndeliveredCount(mailItem);
        QueueDatabase.EnqueueMail(mailItem);
        DkimDispatcher.Submit(mailItem);
    }

    private static void LoadMessageHeaders(MailItem mailItem)
    {
        mailItem.LoadHeaders();

        // Message-ID is read from the header only when it is not already set, and its angle
        // brackets are trimmed: "<a@b>" becomes "a@b".
        if (string.IsNullOrEmpty(mailItem.MessageId))
            mailItem.MessageId = mailItem.ParseHeader("Message-ID").Trim("<>".ToCharArray());

        // The Sender header wins over From. With neither present, or with an invalid parsed
        // address, the null reverse path is used.
        string sender = mailItem.ParseHeader("Sender");
        if (string.IsNullOrEmpty(sender))
            sender = mailItem.ParseHeader("From");

        if (string.IsNullOrEmpty(sender))
        {
            mailItem.Sender = RoutingAddress.NullReversePath;
        }
        else
        {
            string address = MimeAddress.Parse(sender).Address;
            mailItem.Sender = RoutingAddress.IsValidAddress(address) ? new RoutingAddress(address) : RoutingAddress.NullReversePath;
        }

        JournalConfig config = JournalStore.GetConfig();
        if (config.EnableSubjectInJournal)
            mailItem.Subject = mailItem.ParseHeader("Subject");

        if (!string.IsNullOrEmpty(config.Header1))
            mailItem.Header1 = mailItem.ParseHeader(config.Header1);

        if (!string.IsNullOrEmpty(config.Header2))
            mailItem.Header2 = mailItem.ParseHeader(config.Header2);

        if (!string.IsNullOrEmpty(config.Header3))
            mailItem.Header3 = mailItem.ParseHeader(config.Header3);
    }

    private static void RemoveAbortedRecipients(MailItem mailItem)
    {
        EnvelopeRecipientCollection pending = new EnvelopeRecipientCollection();
        EnvelopeRecipientCollection aborted = new EnvelopeRecipientCollection();

        foreach (EnvelopeRecipient recipient in mailItem.Recipients)
        {
            if (recipient.DeliveryStatus == RecipientDeliveryStatus.Aborted)
                aborted.Add(recipient);
            else
                pending.Add(recipient);
        }

        mailItem.Recipients = pending;
        mailItem.UndeliveredRecipients = pending.Count;
        // Aborted recipients are deleted from the database in one call, even when none were found.
        MailQueueDatabase.DeleteRecipients(Enumerable.ToArray<EnvelopeRecipient>(aborted));
    }

    public JournalService()
    {
    }
}
