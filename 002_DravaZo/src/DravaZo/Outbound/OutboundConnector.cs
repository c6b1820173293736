/*
 * Runs one outbound SMTP connector. Callers queue mail with EnqueueDelivery, and a single
 * background thread started by Start pulls items from OutboundQueue, opens SmtpSession2 deliveries
 * and polls their tasks. When a task finishes, its per-recipient results update the journal, add
 * DSN requests to SharedQueue and requeue retries. The open connection is then either reused for
 * another message or disconnected. The deliveries list is shared with GetConversation under
 * taskLock. Stop signals the loop through IsSigToStop and waits for IsStopped, and DrainQueue then
 * hands anything still queued to DkimDispatcher.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DravaZo.Mime;
using DravaZo.Outbound;
using DravaZo.Statistic;

internal class OutboundConnector
{
    /// <summary>
    /// Ties a running send task to the session and message it belongs to. When a connection is
    /// reused, Task and Message are replaced while Connection stays.
    /// </summary>
    class DeliveryItem
    {
        Task task;
        SmtpSession2 connection;
        MailItem message;

        public DeliveryItem(Task task, SmtpSession2 connection, MailItem message)
        {
            this.task = task;
            this.connection = connection;
            this.message = message;
        }

        public Task Task { get => task; set => task = value; }
        public SmtpSession2 Connection { get => connection; set => connection = value; }
        public MailItem Message { get => message; set => message = value; }
    }

    private OutboundConfig _config;
    private bool _isRunning;
    private bool _isPaused;
    private string _status = "Stopped";
    /// <summary>
    /// In-flight deliveries, written only by the delivery thread. RemoveIdleClient swaps in a new
    /// list under taskLock, so GetConversation sees either the old or the new list whole.
    /// </summary>
    private List<DeliveryItem> deliveries = new List<DeliveryItem>();
    /// <summary>
    /// One entry per configured bind address. IsEnabled marks an address already handed out in the
    /// current round of GetLeastUsedLocalAddress, not whether it may be used.
    /// </summary>
    LabelSetting[] boundLocalAddresses = null;

    public OutboundConfig Config { get => _config; set => _config = value; }
    public bool IsRunning { get => _isRunning;  private set => _isRunning = value; }
    public bool IsPaused { get => _isPaused; set => _isPaused = value; }
    public string Status { get => _status; set => _status = value; }

    public OutboundConnectorStatus GetStatus()
    {
        return new OutboundConnectorStatus()
        {
            IsRunning = IsRunning,
            IsPaused = IsPaused,
            Status = Status,
            Config = Config
        };
    }

    public OutStatistic Statistics { get; set; }
    public OutboundThrottle RateLimiter { get; }
    public SessionTranscript ConnectionTracker { get; set; }
    public OutboundQueue OutboundQueue { get; }

    object taskLock = new object();

    public OutboundConnector(OutboundConfig cfg)
    {
        Config = cfg;
        Statistics = new OutStatistic();
        RateLimiter = new OutboundThrottle(cfg);
        ConnectionTracker = new SessionTranscript();
        OutboundQueue = new OutboundQueue(cfg, RateLimiter);
        IsPaused = cfg.IsPaused;

        Initialize();
    }

    /// <summary>
    /// Rebuilds the completed-dialog set from the session logs of the deliveries still tracked,
    /// then returns the tracker's lines. This runs under taskLock so the list cannot be swapped
    /// mid-iteration.
    /// </summary>
    public string[] GetConversation()
    {
        lock (taskLock)
        {
            ConnectionTracker.ClearCompletedDialogs();
            foreach (var item in deliveries)
            {
                ConnectionTracker.AddCompletedDialog(item.Connection.GetSessionLog());
            }
        }

        return ConnectionTracker.GetLines();
    }

    /// <summary>
    /// Leaves boundLocalAddresses null when no bind address is configured, which makes
    /// GetLeastUsedLocalAddress return an empty string.
    /// </summary>
    private void Initialize()
    {
        if (Config.BindAddress != null && Config.BindAddress.Length > 0)
        {
            boundLocalAddresses = new LabelSetting[Config.BindAddress.Length];
            for (int i = 0; i < Config.BindAddress.Length; i++)
            {
                LabelSetting item = new LabelSetting()
                {
                    Label = Config.BindAddress[i],
                    IsEnabled = false
                };
                boundLocalAddresses[i] = item;
            }
        }
    }

    /// <summary>
    /// A second Start while running does nothing. The flags are reset before the thread starts, so
    /// the loop does not see a stale stop signal from an earlier Stop.
    /// </summary>
    public void Start()
    {
        if (IsRunning)
        {
            return;
        }
        Status = "Running";
        IsRunning = true;
        IsSigToStop = IsStopped = false;
        // Pause state is read back from Config, where Pause and Resume store it, so a restart
        // keeps it.
        IsPaused = Config.IsPaused;
        if (IsPaused)
        {
            Status = "Paused";
        }

        Thread thd = new Thread(ConsumeAndDeliverMessageLoop);
        thd.Start();
    }

    /// <summary>
    /// Blocks the caller, polling every threadEndCheckingMs, until the delivery thread has
    /// collected every in-flight delivery and set IsStopped.
    /// </summary>
    public void Stop()
    {
        IsSigToStop = true;

        // wait for thread ends.
        while (this.IsStopped == false)
        {
            Thread.Sleep(this.threadEndCheckingMs);
        }

        Status = "Stopped";
        IsRunning = false;
        IsPaused = true;
    }

    /// <summary>
    /// Pausing stops new dequeues in the loop and in DequeueItem, but deliveries already running
    /// continue until their tasks complete.
    /// </summary>
    public void Pause()
    {
        Status = "Paused";
        IsPaused = true;
        Config.IsPaused = true;
    }

    public void Resume()
    {
        IsPaused = false;
        Status = IsRunning ? "Running" : "Stopped";
        Config.IsPaused = false;
    }

    /// <summary>
    /// Returns only after the delivery loop has set IsStopped, so it relies on Stop having
    /// signalled the loop. Then every pending and domain-queued item goes to DkimDispatcher.
    /// </summary>
    public void DrainQueue()
    {
        // wait for thread ends and hand the queued messages over.
        while (this.IsStopped == false)
        {
            Thread.Sleep(this.threadEndCheckingMs);
        }

        OutboundQueue.ReleaseAll();
    }

    /// <summary>
    /// to release all the queued items finally we need a sigal
    /// </summary>
    private bool IsSigToStop { get; set; } = false;

    private int threadEndCheckingMs = 100;
    /// <summary>
    /// after the thread is stopped, no message is delilvered in this connector. Then this flag is setting.
    /// Then the buffered queue items can be released.
    /// </summary>
    private bool IsStopped { get; set; } = false;

    /// <summary>
    /// Messages with more than 20 recipients are forked into one item per batch from
    /// SplitIntoBatches. For example, 20 recipients enqueue the original item, while 21 take the
    /// split path.
    /// </summary>
    public void EnqueueDelivery(MailItem item)
    {
        int maxRecipientCountPerMessage = 20;
        if (item.Recipients.Count <= maxRecipientCountPerMessage)
        {
            // try to enqueue the original mail item.
            OutboundQueue.Enqueue(item);
        }
        else
        {
            foreach (EnvelopeRecipientCollection sub in item.Recipients.SplitIntoBatches(maxRecipientCountPerMessage))
            {
                MailItem forked = item.Fork(sub);
                OutboundQueue.Enqueue(forked);
            }
        }
    }

    /// <summary>
    /// Each pass starts new deliveries, then collects finished ones, and while paused it sleeps an
    /// extra 300 ms so the loop does not spin. After the stop signal it keeps collecting until no
    /// delivery remains, and only then sets IsStopped.
    /// </summary>
    private void ConsumeAndDeliverMessageLoop()
    {
        while (!IsSigToStop)
        {
            PushMessageToClientsWithoutConnection();
            RemoveIdleClient();

            if (IsPaused)
            {
                Thread.Sleep(300);
            }
        }

        // Make sure that no deliveries remains in SMTP client list.
        // WARNING: this processing may cause huge connections could be made to remote servers
        // during planned outage. 
        while (deliveries.Count > 0)
        {
            RemoveIdleClient();
        }

        this.IsStopped = true;
    }

    private void PushMessageToClientsWithoutConnection()
    {
        // One pass starts at most 128 new deliveries and stops adding once 64 are in flight. It
        // also stops on a stop signal, on pause, or when the queue returns null because it is
        // empty or throttled.
        for(int count = 1; ; count++)
        {
            if (IsSigToStop || IsPaused) { break; }

            // true tells the throttle that this dequeue opens a new connection.
            MailItem item = OutboundQueue.DequeueNext(true); 
            if (item == null) { break; }

            // no available connections
            PushMessageToNewClient(item);

            if (deliveries.Count >= 64) { break; }  // 64 parallel connections is the maximum available connections
            if (count >= 128) { break; }            // roundtrip 128 items each loop
        }
    }

    /// <summary>
    /// Picks the next message for a connection that stayed open. With a fixed server any domain
    /// fits, but an MX-resolved connection only takes mail for its RelayDomain. false tells the
    /// throttle that no new connection is opened.
    /// </summary>
    private MailItem DequeueItem(SmtpSession2 client)
    {
        if (IsPaused) { return null; }

        if (!client.UseDnsMx)
        {
            return OutboundQueue.DequeueNext(false);
        }
        else
        {
            return OutboundQueue.TryDequeueDomain(client.RelayDomain, false);
        }
    }

    private void PushMessageToNewClient(MailItem item)
    {
        // at the time pull the item out of queue and get LocalAddress assigned
        // to be delivered. This procedure guarantees that each message maximumlly
        // travel through all local network cards.
        TraceMailItem(item, false);
        // Each delivery gets its own cloned server settings carrying the local address chosen for
        // it.
        OutboundServer server = Config.Server.Clone() as OutboundServer;
        server.LocalAddress = GetLeastUsedLocalAddress();

        // create smtp client, and send the retrieved mail item.
        SmtpSession2 client = new SmtpSession2(this);
        Task task = client.SendToServerAsync(server, item);

        lock (taskLock)
        {
            deliveries.Add(new DeliveryItem(task, client, item));
        }
    }

    /// <summary>
    /// Hands out bind addresses round-robin. With A, B and C, calls return A, B and C, marking
    /// each. The fourth call finds all marked, clears B and C, and returns A, which stays marked,
    /// so the fifth call returns B.
    /// </summary>
    private string GetLeastUsedLocalAddress()
    {
        if (boundLocalAddresses == null || boundLocalAddresses.Length == 0)
        {
            return string.Empty;
        }

        if (boundLocalAddresses.Length == 1)
        {
            return boundLocalAddresses[0].Label;
        }

        for (int i = 0; i < boundLocalAddresses.Length; i++)
        {
            LabelSetting address = boundLocalAddresses[i];
            if (!address.IsEnabled)
            {
                address.IsEnabled = true;
                return address.Label;
            }
        }

        // reset all "in use" flags
        for (int i = 1; i < boundLocalAddresses.Length; i++)
        {
            boundLocalAddresses[i].IsEnabled = false;
        }

        // Use the first
        return boundLocalAddresses[0].Label;
    }

    /// <summary>
    /// Splits deliveries into running and finished tasks. Each finished one has its log recorded
    /// and its results handled. A reusable connection gets the next fitting message and stays in
    /// the list; otherwise it is disconnected and dropped. Sleeping 100 ms when nothing finished
    /// keeps the loop from busy waiting.
    /// </summary>
    private void RemoveIdleClient()
    {
        bool hasCompleted = false;

        List<DeliveryItem> continueDeliveries = new List<DeliveryItem>();
        List<DeliveryItem> completeDeliveries = new List<DeliveryItem>();
        
        for (int i=0; i < deliveries.Count; i++)
        {
            DeliveryItem d = deliveries[i];

            // remove idle (RemoteQuit or with SmtpCode like QUIT timeout) TCP connection.
            if (d.Task.IsCompleted == false)
            {
                continueDeliveries.Add(d);
            }
            else
            {
                hasCompleted = true;
                completeDeliveries.Add(d);
            }
        }

        for (int i = 0; i < completeDeliveries.Count; i++)
        {
            var item = completeDeliveries[i];
            ConnectionTracker.AddEntry(item.Connection.GetSessionLog());

            HandleSmtpResults(item.Connection, item.Message);

            if (!item.Connection.CanReuseConnection)
            {
                item.Connection.Disconnect();
            }
            else
            {
                // the connection is still open, send the next message with it.
                MailItem next = DequeueItem(item.Connection);
                if (next != null)
                {
                    TraceMailItem(next, true);
                    item.Task = item.Connection.DeliverMailAsync(next);
                    item.Message = next;
                    continueDeliveries.Add(item);
                }
                else
                {
                    item.Connection.DisconnectAsync();
                }
            }
        }

        if (hasCompleted == false)
        {
            Thread.Sleep(100);
        }

        lock (taskLock)
        {
            deliveries = continueDeliveries;
        }
    }

    /// <summary>
    /// Writes one info line naming the return path, the comma-separated recipients, and whether a
    /// new or an existing connection is used.
    /// </summary>
    private void TraceMailItem(MailItem item, bool isToReadySmtpClient)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(string.Format("Start to deliver email from {0} to ", item.ReturnPath.ToString()));
        for (int i = 0; i < item.Recipients.Count; i++)
        {
            var rcpt = item.Recipients[i];
            sb.Append(rcpt.Address.ToString());
            if (i < item.Recipients.Count - 1)
            {
                sb.Append(", ");
            }
        }
        sb.Append(isToReadySmtpClient ? " with existed connection." : " with new connection.");
        ColorConsole.WriteInfo(sb.ToString());
    }

    /// <summary>
    /// Puts the whole message back with every recipient marked throttled and due again in five
    /// seconds.
    /// </summary>
    private void ThrottleMessage(MailItem msg)
    {
        foreach (EnvelopeRecipient rcpt in msg.Recipients)
        {
            rcpt.NextAttemptTime = DateTime.UtcNow.AddSeconds(5);
            rcpt.IsThrottled = true;
        }
        OutboundQueue.Requeue(msg);
    }

    /// <summary>
    /// A throttled session skips result handling entirely. Otherwise successful recipients are
    /// handled before failed ones.
    /// </summary>
    private void HandleSmtpResults(SmtpSession2 client, MailItem item)
    {
        if (client.IsThrottled)
        {
            ThrottleMessage(item);
            return;
        }

        DsnRespondWhenDeliverySuccessful(client, item);
        DsnRespondOrThrottleWhenDeliveryFailed(client, item);
    }

    /// <summary>
    /// A recipient value of 0 means nothing was specified, so the configured DefaultReports apply.
    /// The check needs every bit of typeInReport set: with Success|Failure requested, Delay gives
    /// false.
    /// </summary>
    private bool IsDsnRequstedInReport(DsnTypeRequested specRequested, DsnTypeRequested typeInReport)
    {
        DsnTypeRequested requested = specRequested == 0 ? this.Config.DeliveryConfig.DefaultReports : specRequested;
        return (requested & typeInReport) == typeInReport;
    }

    /// <summary>
    /// Each failed recipient gets its attempt count and next attempt time updated. It is then
    /// dropped if Aborted, finished as failed on a permanent error or once ExpirationMinutes since
    /// receipt have passed, or marked for retry. All retry recipients go back to the queue together
    /// as one forked item.
    /// </summary>
    private void DsnRespondOrThrottleWhenDeliveryFailed(SmtpSession2 client, MailItem item)
    {
        DateTime expireTime = item.ReceivedTime.AddMinutes(this.Config.DeliveryConfig.ExpirationMinutes);
        DateTime delayReportTime = item.ReceivedTime.AddMinutes(this.Config.DeliveryConfig.DelayNotificationMinutes);
        EnvelopeRecipientCollection retryList = new EnvelopeRecipientCollection();

        int[] retryInterval = this.Config.DeliveryConfig.RetryIntervalMinutes;
        foreach (RecipientSmtpResult res in client.FailedRecipientResults)
        {
            EnvelopeRecipient rcpt = res.Recipient;
            rcpt.DeliveryAttempts++;
            rcpt.LastAttemptTime = DateTime.UtcNow;
            // Attempt n uses RetryIntervalMinutes[n-1], and attempts past the end reuse the last
            // entry. With 1, 5 and 15, attempt 2 waits 5 minutes and attempt 6 waits 15. The array
            // must hold at least one entry.
            int nextIncrementMinute = rcpt.DeliveryAttempts <= retryInterval.Length ?
                retryInterval[rcpt.DeliveryAttempts - 1] :
                retryInterval[retryInterval.Length - 1];
            rcpt.NextAttemptTime = DateTime.UtcNow.AddMinutes(nextIncrementMinute);

            // Aborted recipients are closed out in the journal and deleted, with no DSN and no
            // retry.
            if (rcpt.DeliveryStatus == RecipientDeliveryStatus.Aborted)
            {
                JournalService.CompleteRecipient(rcpt);
                JournalService.DeleteRecipient(rcpt);
                continue;
            }

            rcpt.RemoteServer = res.Response.Server;
            rcpt.ServerResponse = res.Response.ToMax512String();

            if (res.Response.HasPermanentError || DateTime.UtcNow > expireTime)
            {
                // A permanent SMTP error gives BadFail, and a temporary one that has outlived
                // expiry gives GoodFail. Both send a failure DSN.
                rcpt.DeliveryStatus = res.Response.HasPermanentError ?
                    RecipientDeliveryStatus.BadFail :
                    RecipientDeliveryStatus.GoodFail;
                JournalService.CompleteRecipient(rcpt);
                DsnFailure(res, item);
            }
            else
            {
                if (rcpt.DeliveryStatus != RecipientDeliveryStatus.TempFailAndDelayed)
                {
                    rcpt.DeliveryStatus = RecipientDeliveryStatus.TempFail;
                }

                bool overDue = false;
                // Once past DelayNotificationMinutes the status moves to TempFailAndDelayed, which
                // this check excludes, so each recipient gets at most one delay DSN.
                if (DateTime.UtcNow > delayReportTime && res.Recipient.DeliveryStatus != RecipientDeliveryStatus.TempFailAndDelayed)
                {
                    rcpt.DeliveryStatus = RecipientDeliveryStatus.TempFailAndDelayed;
                    overDue = true;
                }

                JournalService.CompleteRecipient(rcpt);
                retryList.Add(rcpt);
                if (overDue) { DsnDelay(res, item); }
            }
        }

        if (retryList.Count > 0)
        {
            MailItem retryItem = item.Fork(retryList);
            OutboundQueue.Requeue(retryItem);
        }
    }

    /// <summary>
    /// Builds a DSN request and adds it to SharedQueue. With a null reverse path, or a type the
    /// recipient did not request, the notify type becomes Never. A Delay is then dropped, but
    /// Success and Failure are still queued with Never. A success is also set to Never when the
    /// remote server supports DSN.
    /// </summary>
    private void DsnSendWhenSmtpClientDeliveryDone(RecipientSmtpResult result, MailItem item, DsnTypeRequested specType)
    {
        DsnTypeRequested finalDsnTypeRequested = specType;
        if (item.ReturnPath == RoutingAddress.NullReversePath || !IsDsnRequstedInReport(result.Recipient.RequestedDsn, specType))
        {
            finalDsnTypeRequested = DsnTypeRequested.Never;
            if (specType == DsnTypeRequested.Delay) return;
        }
        if (specType == DsnTypeRequested.Success && result.IsServerSupportDsn)
        {
            finalDsnTypeRequested = DsnTypeRequested.Never;
        }

        // The message's own DSN format wins unless it is UseDefault.
        DsnFormatRequested formatRequested = this.Config.DeliveryConfig.DefaultDsnFormat;
        if (item.DsnFormat != DsnFormatRequested.UseDefault)
        {
            formatRequested = item.DsnFormat;
        }
        
        var dsnArgs = new DsnContext()
        {
            SenderAddress = this.Config.DeliveryConfig.PostMaster,
            RecipientResult = result,
            OriginalMessage = item,
            NotifyType = finalDsnTypeRequested,
            Format = formatRequested,
        };

        SharedQueue.Enqueue(dsnArgs);
    }

    private void DsnSuccess(RecipientSmtpResult result, MailItem item)
    {
        DsnSendWhenSmtpClientDeliveryDone(result, item, DsnTypeRequested.Success);
    }

    private void DsnFailure(RecipientSmtpResult result, MailItem item)
    {
        DsnSendWhenSmtpClientDeliveryDone(result, item, DsnTypeRequested.Failure);
    }

    private void DsnDelay(RecipientSmtpResult result, MailItem item)
    {
        DsnSendWhenSmtpClientDeliveryDone(result, item, DsnTypeRequested.Delay);
    }

    /// <summary>
    /// Every entry of RecipientResults is marked Delivered with the remote server and response,
    /// journaled in one batch, then given a success DSN request.
    /// </summary>
    private void DsnRespondWhenDeliverySuccessful(SmtpSession2 client, MailItem item)
    {
        EnvelopeRecipient[] delivered = new EnvelopeRecipient[client.RecipientResults.Length];
        for (int i = 0; i < client.RecipientResults.Length; i++)
        {
            RecipientSmtpResult successRes = client.RecipientResults[i];
            EnvelopeRecipient rcpt = successRes.Recipient;
            rcpt.DeliveryStatus = RecipientDeliveryStatus.Delivered;
            rcpt.RemoteServer = successRes.Response.Server;
            rcpt.ServerResponse = successRes.Response.ToMax512String();
            delivered[i] = rcpt;
        }

        JournalService.CompleteRecipients(delivered);

        foreach (var result in client.RecipientResults)
        {
            this.DsnSuccess(result, item);
        }
    }
}
