/*
 * Polls a pickup directory on its own thread for .eml files and turns each one into a journaled
 * mail item. Headers are read up to the first blank line. The envelope sender and recipients come
 * from X-Sender and X-Receiver, or else from From/Sender and To/Cc/Bcc. Return-Path is set,
 * missing Message-ID, From and Date headers are filled in, and the body is copied with CRLF line
 * endings. Submitted files are deleted, files hitting an IOException stay for a later pass, and
 * files failing any other way are moved to the bad folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using DravaZo.Extension;
using DravaZo.Mime;
using DravaZo.Pickup;

/// <summary>
/// 扫描Pickup目录中的eml文件并提交
/// </summary>
class PickupFolderWatcher
{
    /// <summary>
    /// Separators for splitting address header values into individual addresses.
    /// </summary>
    private static readonly byte[] AddressSeparators = new byte[] { (byte)',', (byte)';' };

    private PickupFolder pickupFolder;

    /// <summary>
    /// 是否请求停止
    /// </summary>
    private bool stopRequested;

    public PickupFolder PickupFolder
    {
        get { return pickupFolder; }
        set { pickupFolder = value; }
    }

    private RateCounter2 rateCounter = new RateCounter2();

    /// <summary>
    /// One shared key, so every file from this folder counts toward the same rate limit.
    /// </summary>
    private readonly string rateKey = "key";

    /// <summary>
    /// 扫描线程是否已结束
    /// </summary>
    private bool stopped = true;

    public PickupFolderWatcher(PickupFolder pickupFolder)
    {
        this.PickupFolder = pickupFolder;
    }

    public void Start()
    {
        this.stopped = false;
        this.stopRequested = false;

        Thread thread = new Thread(this.EntryProc);
        thread.Start();
    }

    public void Stop()
    {
        // The stopped flag starts as true, so Stop before Start, or a second Stop, returns at
        // once. Otherwise Stop blocks until the thread finishes its current file and exits.
        if (this.stopped)
            return;

        this.stopRequested = true;
        while (!this.stopped)
        {
            Thread.Sleep(50);
        }
    }

    private void EntryProc()
    {
        // Only the first exception in a run of consecutive failures is written to the console; a
        // successful pass re-arms the report.
        bool errorReported = false;
        while (!this.stopRequested)
        {
            try
            {
                // A pass that submitted files is followed by a 50 ms sleep; an idle or
                // rate-limited pass is followed by 100 ms.
                if (this.ProcessFolder())
                {
                    Thread.Sleep(50);
                }
                else
                {
                    Thread.Sleep(100);
                }

                ThreadLogManager.RemoveThreadSession();
                errorReported = false;
            }
            catch (Exception exp)
            {
                if (!errorReported)
                {
                    Console.WriteLine(exp.Message);
                    errorReported = true;
                }

                Thread.Sleep(100);
            }
        }

        this.stopped = true;
    }

    private bool ProcessFolder()
    {
        string path = this.PickupFolder.Path;
        // Relative folder paths are resolved against the application base folder on every pass.
        if (!Path.IsPathRooted(path))
        {
            path = Path.Combine(AppPaths.BaseFolder, this.PickupFolder.Path);
        }

        string[] files = Directory.GetFiles(path, "*.eml");
        int processedCount = 0;

        foreach (string file in files)
        {
            if (this.stopRequested)
            {
                break;
            }

            // Once the counter reaches MaxMessagesPerMinute, the pass ends early with false and
            // the remaining files wait for a later pass.
            if (this.rateCounter.GetTotalCount() >= this.PickupFolder.MaxMessagesPerMinute)
            {
                return false;
            }

            // Only files that ProcessFile reports as handled are deleted and counted. A failed
            // file is either left in place or has already been moved.
            if (this.ProcessFile(file))
            {
                File.Delete(file);
                processedCount++;
                this.rateCounter.Record(this.rateKey);
            }
        }

        return processedCount > 0;
    }

    private bool ProcessFile(string file)
    {
        try
        {
            // FileShare.None makes the open fail with an IOException while another process still
            // has the file open, so such a file is left for a later pass.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                LineReader reader = new LineReader(stream);
                HeaderCollection headers;
                if (this.ReadHeaders(reader, out headers))
                {
                    this.SubmitMessage(reader, headers);
                }

                stream.Close();
            }

            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (Exception e)
        {
            // Any other failure, including the exceptions SubmitMessage throws for a bad sender or
            // recipient count, moves the file to the bad folder and overwrites any file of the
            // same name there.
            File.Move(file, Path.Combine(AppPaths.BadFolder, Path.GetFileName(file)), true);
            ThreadLogManager.StartDefaultSession().LogError(string.Format("Pickup file {0} moved to {1}: {2}", file, AppPaths.BadFolder, e.Message));
            ThreadLogManager.RemoveThreadSession();
            return false;
        }
    }

    private string BuildReceivedHeader()
    {
        string heloDomain = string.IsNullOrEmpty(this.PickupFolder.HeloDomain) ? "localhost" : this.PickupFolder.HeloDomain;
        string date = DateTimeExtenstions.Rfc822UtcNow();

        // Prepended as the first header, naming the configured HELO domain, or "localhost" when
        // none is set.
        return string.Format("Received: from Pickup ([127.0.0.1])\r\n by {0} ([127.0.0.1]) with {1};\r\n {2}\r\n", heloDomain, ServerHost.ProductName, date);
    }

    private void SubmitMessage(LineReader reader, HeaderCollection headers)
    {
        MailItem mailItem = new MailItem();
        // Both endpoints are set to loopback port 0 because the message has no network peer.
        mailItem.OriginatingEndpoint = new IPEndPoint(IPAddress.Loopback, 0);
        mailItem.LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
        mailItem.Headers = headers;

        headers.Insert(0, new HeaderField((ByteBuffer)this.BuildReceivedHeader()));

        //Envelope sender
        ByteBuffer sender = this.GetSenderAddress(headers);
        // An empty sender becomes the null reverse path "<>" before parsing.
        if (ByteBuffer.IsNullOrEmpty(sender))
        {
            sender = (ByteBuffer)"<>";
        }

        RoutingAddress returnPath;
        string envelopeId;
        DsnFormatRequested dsnFormat;
        if (!AddressParser.TryParseMailFrom(sender.ToString(), out returnPath, out envelopeId, out dsnFormat))
        {
            throw new Exception("Failed to parse sender address!");
        }

        mailItem.ReturnPath = returnPath;
        mailItem.EnvelopeId = envelopeId;
        mailItem.DsnFormat = dsnFormat;

        //Envelope recipients
        foreach (ByteBuffer recipientAddress in this.GetRecipientAddresses(headers))
        {
            EnvelopeRecipient recipient;
            if (AddressParser.TryParseRcptTo(recipientAddress.ToString(), out recipient))
            {
                mailItem.Recipients.Add(recipient);
            }
        }

        if (mailItem.Recipients.Count == 0)
        {
            throw new Exception("No invalid recipient found in the file!");
        }

        if (mailItem.Recipients.Count > this.PickupFolder.MaxRecipientsPerMessage)
        {
            throw new Exception("Too many recipients found in the file!");
        }

        // Return-Path is always overwritten with the parsed envelope sender.
        headers.Set((ByteBuffer)"Return-Path", (ByteBuffer)mailItem.ReturnPath.ToString());

        ByteBuffer messageIdValue = headers.GetValue((ByteBuffer)"Message-ID");
        // Brackets and whitespace are trimmed, so "<abc@host>" is stored as "abc@host". An absent
        // or blank ID is replaced by a new GUID, written back in brackets.
        string messageId = messageIdValue == null ? string.Empty : messageIdValue.Trim((ByteBuffer)"<> \t").ToString();
        if (string.IsNullOrEmpty(messageId))
        {
            messageId = Guid.NewGuid().ToString();
            headers.Set((ByteBuffer)"Message-ID", (ByteBuffer)string.Format("<{0}>", messageId));
        }

        mailItem.MessageId = messageId;
        mailItem.Authenticator = "system:pickup";

        // From and Date are added only when absent, with From falling back to the envelope sender.
        if (headers.IndexOf((ByteBuffer)"From") == -1)
        {
            headers.Set((ByteBuffer)"From", (ByteBuffer)mailItem.ReturnPath.ToString());
        }

        if (headers.IndexOf((ByteBuffer)"Date") == -1)
        {
            headers.Set((ByteBuffer)"Date", (ByteBuffer)DateTimeExtenstions.Rfc822UtcNow());
        }

        //Write headers and body
        BufferedWriter writer = new BufferedWriter(mailItem.CreateWriteStream(), true);
        try
        {
            // Writes the headers, then the blank separator line, then the rest of the stream as
            // the body. ReadHeaders has already left the reader just past the header block.
            ByteBuffer headerBytes = headers.ToBuffer(false);
            writer.WriteToBuffer(headerBytes.Bytes, 0, headerBytes.Length);
            writer.WriteSegment((ByteBuffer)"\r\n");

            ByteBuffer line;
            while ((line = reader.ReadLine()) != null)
            {
                // Trailing line-break bytes of a line not ending in CRLF are replaced by CRLF,
                // which also covers a final line with no break.
                if (!ByteBuffer.EndsWithCrLf(line))
                {
                    line = line.TrimEnd(ByteBuffer.CrLf);
                    line += (ByteBuffer)"\r\n";
                }

                writer.WriteSegment(line);
            }

            writer.FlushBuffer();
        }
        finally
        {
            writer.CloseStream();
        }

        // Journaling runs only after the write stream is closed, so the journaled item has its
        // full content written.
        JournalService.JournalMessage(mailItem);
    }

    private ByteBuffer GetSenderAddress(HeaderCollection headers)
    {
        int index = headers.IndexOf((ByteBuffer)"X-Sender");
        if (index != -1)
        {
            return headers[index].Value;
        }

        ByteBuffer value = null;
        index = headers.IndexOf((ByteBuffer)"From");
        if (index != -1)
        {
            value = headers[index].Value;
        }
        else
        {
            index = headers.IndexOf((ByteBuffer)"Sender");
            if (index != -1)
            {
                value = headers[index].Value;
            }
        }

        if (ByteBuffer.IsNullOrEmpty(value))
        {
            return (ByteBuffer)"<>";
        }

        ByteBuffer[] addresses = value.Split(AddressSeparators, true);
        if (addresses.Length == 0)
        {
            return (ByteBuffer)"<>";
        }

        return this.ExtractAddress(addresses[0]);
    }

    private ByteBuffer ExtractAddress(ByteBuffer value)
    {
        int index = value.IndexOf('<');
        if (index == -1)
        {
            return value.Trim();
        }

        int start = index + 1;
        index = value.IndexOf('>');
        if (index == -1)
        {
            return value.Skip(start).Trim();
        }

        return value.Substring(start, index - start).Trim();
    }

    private ByteBuffer[] GetRecipientAddresses(HeaderCollection headers)
    {
        // X-Receiver values, when any exist, are used whole and replace To, Cc and Bcc entirely.
        ByteBuffer[] receivers = headers.GetValues((ByteBuffer)"X-Receiver");
        if (receivers != null && receivers.Length != 0)
        {
            return receivers;
        }

        List<ByteBuffer> addresses = new List<ByteBuffer>();
        foreach (string headerName in new string[] { "To", "Cc", "Bcc" })
        {
            foreach (ByteBuffer value in headers.GetValues((ByteBuffer)headerName))
            {
                foreach (ByteBuffer item in value.Split(AddressSeparators, true))
                {
                    ByteBuffer address = this.ExtractAddress(item);
                    if (!ByteBuffer.IsNullOrEmpty(address))
                    {
                        addresses.Add(address);
                    }
                }
            }
        }

        return addresses.ToArray();
    }

    private bool ReadHeaders(LineReader reader, out HeaderCollection headers)
    {
        // Consumes lines up to and including the first blank line, so SubmitMessage can read the
        // body from the same reader. A line starting with a space or tab is appended to the
        // pending header, which is flushed when a new header line starts or the block ends. Always
        // returns true.
        headers = new HeaderCollection();
        HeaderParser parser = new HeaderParser();

        ByteBuffer line;
        while ((line = reader.ReadLine()) != null)
        {
            if (ByteBuffer.IsLineBreak(line))
            {
                break;
            }

            if (!ByteBuffer.EndsWithCrLf(line))
            {
                line = line.TrimEnd(ByteBuffer.CrLf) + (ByteBuffer)"\r\n";
            }

            //Folded header line
            if (parser.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
            {
                parser.Write(line);
                continue;
            }

            if (parser.Length > 0)
            {
                headers.Add(new HeaderField(parser.ToByteString()));
                parser.Reset();
            }

            parser.Write(line);
        }

        if (parser.Length > 0)
        {
            headers.Add(new HeaderField(parser.ToByteString()));
        }

        return true;
    }
}
