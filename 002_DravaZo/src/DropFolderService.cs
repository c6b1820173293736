using System;
using System.IO;
using System.Linq;
using System.Text;
using DravaZo.Mime;
using DravaZo.Outbound;
using Newtonsoft.Json;

/// <summary>
/// Drains LocalDeliveryQueue on one worker thread, writes each message as an .eml file, then
/// records per-recipient results in the journal and queues a DSN context for each.
/// </summary>
internal class DropFolderService
{
    /// <summary>
    /// Used as-is when the config file cannot be read, and written out as the default file when
    /// none exists yet.
    /// </summary>
    DropConfig dropConfig = new DropConfig();
    static readonly object padlock = new object();
    static DropFolderService _instance = null;

    /// <summary>
    /// Get instance.
    /// </summary>
    static DropFolderService instance
    {
        get
        {
            // Double-checked locking. The outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both passed the first check from each creating
            // one.
            if (_instance == null)
            {
                lock (padlock)
                {
                    if (_instance == null)
                    {
                        _instance = new DropFolderService();
                    }
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// Load configuration and start drop engine.
    /// </summary>
    public static void Start()
    {
        // Failures are logged, not rethrown, so the caller's startup carries on without the drop
        // engine.
        try
        {
            instance.LoadConfiguration();
            instance.StartEngine();
        }
        catch (Exception exception)
        {
            ThreadLogManager.CurrentSession.LogError(exception);
        }
    }

    public static void Shutdown()
    {
    }

    /// <summary>
    /// Save default configuration to file.
    /// </summary>
    void SaveDefaultConfiguration()
    {
        // FileMode.Create truncates any existing file; this is only called when the file is
        // absent.
        using (var file = new FileStream(AppPaths.DropConnectorsFile, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var text = JsonConvert.SerializeObject(dropConfig, Formatting.Indented);
            var buffer = Encoding.UTF8.GetBytes(text);
            file.Write(buffer, 0, buffer.Length);
            file.Close();
        }
    }

    /// <summary>
    /// Load configuration from file.
    /// </summary>
    void LoadConfiguration()
    {
        var log = ThreadLogManager.CurrentSession;
        try
        {
            // Created first, otherwise writing the default file below would throw
            // DirectoryNotFoundException.
            if (!Directory.Exists(AppPaths.OutboundConfigFolder))
            {
                Directory.CreateDirectory(AppPaths.OutboundConfigFolder);
            }

            log.LogInfo($"Checking drop configuration file: {AppPaths.DropConnectorsFile}");
            if (!File.Exists(AppPaths.DropConnectorsFile))
            {
                log.LogInfo($"File doesn't exist, create a default Send Connector ...");
                SaveDefaultConfiguration();
            }

            log.LogInfo($"Read configuration from file ...");
            using (StreamReader r = File.OpenText(AppPaths.DropConnectorsFile))
            {
                dropConfig = JsonConvert.DeserializeObject<DropConfig>(r.ReadToEnd());
                r.Close();
            }

        }
        catch (Exception exception)
        {
            // Only the message is logged; the engine still starts, with whatever dropConfig held
            // before.
            log.LogError(exception.Message);
        }
    }

    /// <summary>
    /// Start drop engine.
    /// </summary>
    void StartEngine()
    {
        // The thread is not marked as background, so it keeps the process alive; Run never
        // returns.
        var thread = new System.Threading.Thread(Run);
        thread.Start();
    }

    /// <summary>
    /// Main method of drop engine.
    /// </summary>
    void Run()
    {
        while (true)
        {
            var item = LocalDeliveryQueue.DequeueLocal();
            if (item == null)
            {
                // Polls every 300 ms while the queue is empty.
                System.Threading.Thread.Sleep(300);
                continue;
            }
            // Aborted recipients are reported first; a message with no recipients left afterwards
            // is not written to disk.
            ReportFailedRecipients(item);
            if (item.Recipients.Count == 0)
            {
                continue;
            }
            DropMessage(item);
            ThreadLogManager.RemoveThreadSession();
        }
    }

    /// <summary>
    /// Make Bounce for failed recipients.
    /// </summary>
    /// <param name="message"></param>
    void ReportFailedRecipients(MailItem message)
    {
        var skipped = message.SkipAbortedRecipients();
        // Journal entries are completed before any bounce is queued for the same recipients.
        JournalService.CompleteRecipients(skipped.ToArray<EnvelopeRecipient>());
        foreach (var rec in skipped)
        {
            // NotifyType is Never and the message's own DsnFormat is passed through even when
            // NotSpecified, unlike ReportRecipient.
            SharedQueue.Enqueue(new DsnContext()
            {
                SenderAddress = dropConfig.PostMaster,
                RecipientResult = rec.ToSmtpResult(),
                OriginalMessage = message,
                NotifyType = DsnTypeRequested.Never,
                Format = message.DsnFormat
            });
        }
    }

    /// <summary>
    /// Drop message to local file.
    /// The file disposition is based on our Send Connectors directory definition.
    /// </summary>
    /// <param name="message"></param>
    void DropMessage(MailItem message)
    {
        try
        {
            // The first recipient's domain picks the folder for the whole message and all its
            // recipients.
            var destFolder = AcceptedDomainProvider.GetDropFolder(message.FirstRecipientDomain);
            if (destFolder == null)
            {
                destFolder = AppPaths.DropFolder;
            }

            using (var mimeReadStream = message.GetMimeReadStream())
            {
                using (var dropStream = CreateDropStream(destFolder))
                {
                    // The envelope lines go ahead of the MIME content. Building them also
                    // increments each recipient's DeliveryAttempts.
                    var header = ConstructMessageEnvelope(message);
                    var headerBytes = Encoding.UTF8.GetBytes(header);
                    dropStream.Write(headerBytes, 0, headerBytes.Length);
                    var buffer = new byte[8193];
                    while (true)
                    {
                        // Reads at most 8192 bytes per chunk; a result of 0 marks the end of the
                        // stream.
                        var read = mimeReadStream.Read(buffer, 0, 8192);
                        if (read <= 0)
                        {
                            break;
                        }
                        dropStream.Write(buffer, 0, read);
                    }
                    dropStream.Close();
                }
                mimeReadStream.Close();
            }

            // Reached only after both streams are closed, so success is never reported for a file
            // still open.
            ReportSuccessRecipients(message);
        }
        catch (DirectoryNotFoundException)
        {
            // This catch must precede the IOException one: DirectoryNotFoundException derives from
            // IOException and would otherwise get the "IO busy" text.
            ReportFailRecipients(message, "Drop folder not found");
        }
        catch (IOException)
        {
            ReportFailRecipients(message, "Drop folder IO busy");
        }
        catch (Exception exception)
        {
            // Any other failure makes every recipient a permanent failure carrying the exception
            // message.
            ReportFailRecipients(message, exception.Message);
        }
    }

    /// <summary>
    /// Should send DSN of this type?
    /// </summary>
    /// <param name="recipientDsn"></param>
    /// <param name="reportType"></param>
    /// <returns></returns>
    bool IsReportTypePresent(DsnTypeRequested recipientDsn, DsnTypeRequested reportType)
    {
        // A zero (default) request means the recipient asked for nothing specific, so the
        // configured DefaultReports apply. Every bit of reportType must be set for a match.
        var rec = recipientDsn == default(DsnTypeRequested) ? dropConfig.DefaultReports : recipientDsn;
        return (rec & reportType) == reportType;
    }

    /// <summary>
    /// Make a DSN for this recipient.
    /// </summary>
    /// <param name="recipientResult"></param>
    /// <param name="message"></param>
    /// <param name="reportType"></param>
    void ReportRecipient(RecipientSmtpResult recipientResult, MailItem message, DsnTypeRequested reportType)
    {
        var dsn = reportType;
        // A null reverse path never gets a DSN; the context is still queued, with Never.
        if (message.ReturnPath == RoutingAddress.NullReversePath || !IsReportTypePresent(recipientResult.Recipient.RequestedDsn, reportType))
        {
            dsn = DsnTypeRequested.Never;
        }

        var dsnFormat = dropConfig.DefaultDsnFormat;
        // The message's requested format wins; the config default applies only when it is
        // NotSpecified.
        if (message.DsnFormat != DsnFormatRequested.NotSpecified)
        {
            dsnFormat = message.DsnFormat;
        }

        SharedQueue.Enqueue(new DsnContext()
        {
            SenderAddress = dropConfig.PostMaster,
            RecipientResult = recipientResult,
            OriginalMessage = message,
            NotifyType = dsn,
            Format = dsnFormat
        });
    }

    /// <summary>
    /// Report success.
    /// </summary>
    /// <param name="message"></param>
    void ReportSuccessRecipients(MailItem message)
    {
        foreach (var rec in message.Recipients)
        {
            rec.DeliveryStatus = RecipientDeliveryStatus.Dropped;
            // The same text is stored in ServerResponse below; both keep the trailing CRLF.
            var response = new SmtpResponse("250 2.0.0 Delivered to local drop folder\r\n", "localhost");
            var recipientResult = new RecipientSmtpResult(rec, response, true);
            rec.RemoteServer = "localhost";
            rec.ServerResponse = "250 2.0.0 Delivered to local drop folder\r\n";
            // Journal completion precedes the DSN, as in ReportFailedRecipients.
            JournalService.CompleteRecipient(rec);

            ReportRecipient(recipientResult, message, DsnTypeRequested.Success);
        }
    }

    /// <summary>
    /// Report failure.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="reason"></param>
    void ReportFailRecipients(MailItem message, string reason)
    {
        foreach (var rec in message.Recipients)
        {
            rec.DeliveryStatus = RecipientDeliveryStatus.PermantFail;
            // Example: reason "Drop folder IO busy" gives "550 5.5.0 Requested action not taken:
            // mailbox unavailable (Drop folder IO busy)".
            var text = $"550 5.5.0 Requested action not taken: mailbox unavailable ({reason})\r\n";
            var response = new SmtpResponse(text, "localhost");
            var recipientResult = new RecipientSmtpResult(rec, response, true);
            rec.RemoteServer = "localhost";
            rec.ServerResponse = text;
            JournalService.CompleteRecipient(rec);

            ReportRecipient(recipientResult, message, DsnTypeRequested.Failure);
        }
    }

    /// <summary>
    /// Create file.
    /// </summary>
    /// <param name="folder"></param>
    /// <returns></returns>
    Stream CreateDropStream(string folder)
    {
        // A fresh GUID per file. With CreateNew, a name clash throws IOException instead of
        // overwriting an earlier drop.
        var randomFileName = Path.Combine(folder, $"{Guid.NewGuid().ToString()}.eml");
        // FileShare.None stops other processes from opening the file until it is closed.
        return new FileStream(randomFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
    }

    /// <summary>
    /// Construct envelope header.
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    string ConstructMessageEnvelope(MailItem message)
    {
        // Each line ends in CRLF: the sender line first, then one line per recipient.
        var envelope = new StringBuilder();
        envelope.Append(message.ToXSender());
        envelope.Append("\r\n");
        foreach (var r in message.Recipients)
        {
            envelope.Append(r.ToXReceiver());
            envelope.Append("\r\n");
            // Counts one attempt per recipient each time an envelope is built, before the file
            // write is known to succeed.
            r.DeliveryAttempts += 1;
        }

        return envelope.ToString();
    }
}
