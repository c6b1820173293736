/*
 * Builds a multipart/report delivery status notification for one recipient and journals it as a
 * new mail item. Each static entry point makes a fresh builder, and WriteReportAsync then runs
 * BuildHeaders, BuildTextPart and BuildDeliveryStatus to fill the instance fields. It then creates
 * the mail item and streams the parts into it through WriteMultipartAsync. The report's last part
 * embeds the original message's headers, or the whole message when the requested format is not
 * Headers. BuildHeaders must run first, because WriteReportAsync reads the message id and sender
 * address that it stores.
 */
using DravaZo.Extension;
using DravaZo.Mime;
using DravaZo.Outbound;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

internal class DsnReportBuilder
{
    private DsnContext context;

    /// <summary>
    /// Each of these three buffers is filled by its matching Build method and then written into the
    /// multipart header by BuildMultipartHeader.
    /// </summary>
    private ByteBuffer headers;

    private ByteBuffer textPart;

    private ByteBuffer deliveryStatus;

    /// <summary>
    /// Set by BuildHeaders and reused as the mail item's MessageId, so the Message-ID header and
    /// the item carry the same value.
    /// </summary>
    private string messageId = string.Empty;

    /// <summary>
    /// The bracketed form of the parsed From address; it becomes the envelope Sender only if
    /// RoutingAddress.IsValidAddress accepts it.
    /// </summary>
    private string senderAddress = string.Empty;

    private DsnReportBuilder(DsnContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// A new builder is created for each report because the instance fields hold that one report's
    /// state.
    /// </summary>
    public async static Task SendSuccessReportAsync(DsnContext context)
    {
        await new DsnReportBuilder(context).WriteReportAsync(DsnTypeRequested.Success);
    }

    public async static Task SendDelayReportAsync(DsnContext context)
    {
        await new DsnReportBuilder(context).WriteReportAsync(DsnTypeRequested.Delay);
    }

    public async static Task SendFailureReportAsync(DsnContext context)
    {
        await new DsnReportBuilder(context).WriteReportAsync(DsnTypeRequested.Failure);
    }

    private async Task WriteReportAsync(DsnTypeRequested typeRequested)
    {
		MailItem mailItem;
        // The order of these calls matters: BuildHeaders sets messageId and senderAddress, which
        // are used just below, and all three buffers must exist before WriteMultipartAsync runs.
        BuildHeaders(typeRequested);
        BuildTextPart(typeRequested);
        BuildDeliveryStatus(typeRequested);
        // The report comes from loopback port 25 with a system authenticator, and its envelope
        // return path is the null reverse path, which is normal for delivery reports.
        mailItem = new MailItem()
        {
			MessageId = messageId,
            OriginatingEndpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 25),
            LocalEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 25),
            Authenticator = "system:report",
            ReturnPath = RoutingAddress.NullReversePath
        };
		// The report's only recipient is the original message's return path.
		mailItem.Recipients.Add(context.OriginalMessage.ReturnPath);
		// If the address is not valid, Sender is left at whatever value MailItem gives it by
		// default.
		if (RoutingAddress.IsValidAddress(senderAddress))
		{
			mailItem.Sender = RoutingAddress.Parse(senderAddress);
		}

		// The using block closes the write stream before the item is passed to JournalMessage.
		using (Stream mimeWriteStream = mailItem.CreateWriteStream())
		{
			await WriteMultipartAsync(mimeWriteStream);
		}
		JournalService.JournalMessage(mailItem);
    }

    private void BuildHeaders(DsnTypeRequested typeRequested)
    {
		HeaderParser builder = new HeaderParser();
		messageId = Guid.NewGuid().ToString();
		builder.Write((ByteBuffer)string.Format("Message-ID: <{0}>\r\n", messageId));
		MimeAddress mimeAddress = MimeAddress.Parse(context.SenderAddress);
		builder.Write((ByteBuffer)string.Format("From: {0}\r\n", mimeAddress.ToString()));
		// Only the bare address is kept here, inside angle brackets; the display name appears only
		// in the From header.
		senderAddress = string.Format("<{0}>", mimeAddress.Address);
		builder.Write((ByteBuffer)string.Format("To: {0}\r\n", context.OriginalMessage.ReturnPath.ToString()));

		string recipientAddress = context.RecipientResult.Recipient.Address.ToString();
		// A success report is titled "relayed" when the remote server does not support DSN. Every
		// type other than Success and Delay, Never included, gets the failure subject.
		if (typeRequested == DsnTypeRequested.Success)
		{
			if (context.RecipientResult.IsServerSupportDsn)
			{
				builder.Write((ByteBuffer)string.Format("Subject: Delivery Notification (success) for {0}\r\n", recipientAddress));
			}
			else
			{
				builder.Write((ByteBuffer)string.Format("Subject: Delivery Notification (relayed) for {0}\r\n", recipientAddress));
			}
		}
		else if (typeRequested == DsnTypeRequested.Delay)
		{
			builder.Write((ByteBuffer)string.Format("Subject: Delivery Notification (delay) for {0}\r\n", recipientAddress));
		}
		else
		{
			builder.Write((ByteBuffer)string.Format("Subject: Delivery Notification (failure) for {0}\r\n", recipientAddress));
		}

		// Date is the last header and no blank line follows it; BuildMultipartHeader adds the MIME
		// headers and the blank line after these headers.
		builder.Write((ByteBuffer)string.Format("Date: {0}\r\n", DateTimeExtenstions.Rfc822UtcNow()));
		headers = builder.ToByteString();
    }

    private void BuildTextPart(DsnTypeRequested typeRequested)
    {
		string str;
		if (typeRequested == DsnTypeRequested.Success)
		{
			str = BuildSuccessText();
		}
		else if (typeRequested == DsnTypeRequested.Delay)
		{
			str = BuildDelayText();
		}
		else
		{
			str = BuildFailureText();
		}
		// The text is encoded as UTF-8 and then as base64, with 76 passed as the line length; this
		// matches the charset and transfer encoding that BuildMultipartHeader declares.
		byte[] bytes = Encoding.UTF8.GetBytes(str);
		textPart = Base64Encoder.Encode(bytes, 0, bytes.Length, true, 76);
    }

    private string BuildSuccessText()
    {
		StringBuilder stringBuilder = new StringBuilder();
		// If the remote server supports DSN, the text confirms delivery; if not, it only reports
		// that the message was relayed to that server.
		if (context.RecipientResult.IsServerSupportDsn)
		{
			stringBuilder.Append(string.Format("Your message was successfully delivered to:\r\n\r\n{0}\r\n\r\n", context.RecipientResult.Recipient.Address.ToString()));
			stringBuilder.Append(string.Format("Remote server: {0}\r\n", context.RecipientResult.Response.Server));
		}
		else
		{
			stringBuilder.Append(string.Format("Your message (addressed to {0}) was relayed to:\r\n\r\n{1}\r\n\r\n", context.RecipientResult.Recipient.Address.ToString(), context.RecipientResult.Response.Server));
			stringBuilder.Append("Unfortunately, the remote mail system does not support confirmation of actual delivery.\r\n");
			stringBuilder.Append("Unless delivery to the user mailbox fails, this will be the only Delivery Status Notification sent.\r\n");
		}
		return stringBuilder.ToString();
    }

    private string BuildFailureText()
    {
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(string.Format("Your message could not be delivered to\r\n\r\n{0}\r\n\r\nfor the following reason:\r\n\r\n", context.RecipientResult.Recipient.Address.ToString()));
		// The full text of the remote response is placed here unchanged, between the reason line
		// and the server line.
		stringBuilder.Append(context.RecipientResult.Response.ToString());
		stringBuilder.Append(string.Format("Remote server: {0}\r\n", context.RecipientResult.Response.Server));
		return stringBuilder.ToString();
    }

    private string BuildDelayText()
    {
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(string.Format("Your message to the following recipients has been delayed\r\n\r\n{0}\r\n\r\nfor the following reason:\r\n\r\n", context.RecipientResult.Recipient.Address.ToString()));
		stringBuilder.Append(context.RecipientResult.Response.ToString());
		stringBuilder.Append(string.Format("\r\nRemote server: {0}\r\n", context.RecipientResult.Response.Server));
		stringBuilder.Append("\r\nTHIS IS A WARNING MESSAGE ONLY.\r\nYOU DO NOT NEED TO RESEND YOUR MESSAGE.\r\n");
		return stringBuilder.ToString();
    }

    private void BuildDeliveryStatus(DsnTypeRequested typeRequested)
    {
		StringBuilder stringBuilder = new StringBuilder();
		// The first group of fields describes the message. A blank line follows it, and then a
		// second group describes the recipient.
		stringBuilder.Append(string.Format("Reporting-MTA: dns; {0}\r\n", ServerHost.HostName));
		if (!string.IsNullOrEmpty(context.OriginalMessage.EnvelopeId))
		{
			stringBuilder.Append(string.Format("Original-Envelope-ID: {0}\r\n", context.OriginalMessage.EnvelopeId));
		}
		string address = context.RecipientResult.Recipient.Address.ToString();
		stringBuilder.Append("\r\n");
		stringBuilder.Append(string.Format("Original-Recipient: rfc822;{0}\r\n", address));
		stringBuilder.Append(string.Format("Final-Recipient: rfc822;{0}\r\n", address));
		// Only failures add Diagnostic-Code, which holds the trimmed response message. All three
		// kinds write Status with the response's enhanced code.
		if (typeRequested == DsnTypeRequested.Failure)
		{
			stringBuilder.Append(string.Format("Diagnostic-Code: smtp; {0}\r\n", context.RecipientResult.Response.Message.Trim()));
			stringBuilder.Append("Action: failed\r\n");
			stringBuilder.Append(string.Format("Status: {0}\r\n", context.RecipientResult.Response.EnhancedCode));
		}
		else if (typeRequested == DsnTypeRequested.Delay) {
			stringBuilder.Append("Action: delayed\r\n");
			stringBuilder.Append(string.Format("Status: {0}\r\n", context.RecipientResult.Response.EnhancedCode));
		}
		else
		{
			stringBuilder.Append("Action: delivered\r\n");
			stringBuilder.Append(string.Format("Status: {0}\r\n", context.RecipientResult.Response.EnhancedCode));
		}
		deliveryStatus = (ByteBuffer)stringBuilder.ToString();
    }

    /// <summary>
    /// Lays out the report headers, then the multipart/report Content-Type with the boundary, then
    /// the base64 text part and the delivery-status part. It ends by opening the message/rfc822
    /// part; CopyMessageAsync writes that part's body.
    /// </summary>
    private ByteBuffer BuildMultipartHeader(string boundary)
    {
		HeaderParser builder = new HeaderParser();
		builder.Write(headers.Clone());
		builder.Write((ByteBuffer)string.Format("Content-Type: multipart/report; report-type=delivery-status;\r\n    boundary={0}\r\n", boundary));
		builder.Write((ByteBuffer)"Mime-Version: 1.0\r\n");
		builder.Write((ByteBuffer)"\r\n");
		builder.Write((ByteBuffer)string.Format("--{0}\r\n", boundary));
		builder.Write((ByteBuffer)"Content-Type: text/plain; charset=utf-8;\r\n");
		builder.Write((ByteBuffer)"Content-Transfer-Encoding: base64\r\n");
		builder.Write((ByteBuffer)"\r\n");
		builder.Write(textPart.Clone());
		builder.Write((ByteBuffer)"\r\n");
		builder.Write((ByteBuffer)string.Format("--{0}\r\n", boundary));
		builder.Write((ByteBuffer)"Content-Type: message/delivery-status\r\n");
		builder.Write((ByteBuffer)"\r\n");
		builder.Write(deliveryStatus.Clone());
		// The delivery-status text already ends in CRLF, so this adds a blank line before the next
		// boundary.
		builder.Write((ByteBuffer)"\r\n\r\n");
		builder.Write((ByteBuffer)string.Format("--{0}\r\n", boundary));
		builder.Write((ByteBuffer)"Content-Type: message/rfc822\r\n\r\n");
		return builder.ToByteString();
    }

    private async Task WriteMultipartAsync(Stream output)
    {
		string guidStr;
		ByteBuffer closingBoundary;
		// A new GUID is the boundary, so its text is unlikely to occur anywhere inside the parts.
		guidStr = Guid.NewGuid().ToString();
		ByteBuffer multipartHeader = BuildMultipartHeader(guidStr);
		output.Write(multipartHeader.Bytes, 0, multipartHeader.Length);
		await CopyMessageAsync(output);
		// The closing delimiter has trailing dashes, for example "--<guid>--".
		closingBoundary = (ByteBuffer)string.Format("--{0}--\r\n", guidStr);
		output.Write(closingBoundary.Bytes, 0, closingBoundary.Length);
    }

    private async Task CopyMessageAsync(Stream output)
    {
		DsnFormatRequested format = context.Format;
		// An unset format (the enum's zero value) falls back to headers only.
		if (format == default(DsnFormatRequested))
		{
			format = DsnFormatRequested.Headers;
		}
		bool headersOnly = format == DsnFormatRequested.Headers;
		using (Stream mimeStream = context.OriginalMessage.GetMimeReadStream())
		{
			LineReader reader = new LineReader(mimeStream);
			HeaderCollection headerCollection = await ReadHeadersAsync(reader);
			if (headersOnly)
			{
				// Content-Type is removed when only headers are embedded, since it would describe
				// a body that is left out.
				headerCollection.Remove((ByteBuffer)"Content-Type");
			}
			ByteBuffer buffer = headerCollection.ToBuffer(true);
			await output.WriteAsync(buffer.Bytes, 0, buffer.Length);
			if (headersOnly)
			{
				return;
			}
			ByteBuffer line;
			// The reader continues right after the blank line that ReadHeadersAsync consumed, and
			// copies every remaining body line as it is.
			while ((line = reader.ReadLine()) != null)
			{
				await output.WriteAsync(line.ToArray(), 0, line.Length);
			}
		}
    }

    /// <summary>
    /// Reads header lines until the first empty line or the end of the stream. A line that starts
    /// with a space (32) or tab (9) is folded into the field being built. For example, "Subject: a"
    /// followed by " b" gives one field.
    /// </summary>
    private async static Task<HeaderCollection> ReadHeadersAsync(LineReader reader)
    {
		HeaderCollection headerCollection = new HeaderCollection();
		HeaderParser builder = new HeaderParser();
		ByteBuffer line;
		while ((line = await reader.ReadLineAsync()) != null)
		{
			if (IsEmptyLine(line))
			{
				break;
			}
			// A line with leading whitespace counts as a continuation only while a field is in
			// progress; if no field is in progress, it starts a new field.
			if (builder.Length > 0 && (line[0] == 32 || line[0] == 9))
			{
				builder.Write(line);
				continue;
			}
			if (builder.Length > 0)
			{
				headerCollection.Add(new HeaderField(builder.ToByteString()));
				builder.Reset();
			}
			builder.Write(line);
		}
		// Adds the last field, because the loop adds a field only when the next one begins.
		if (builder.Length > 0)
		{
			headerCollection.Add(new HeaderField(builder.ToByteString()));
		}
        return headerCollection;
    }

    /// <summary>
    /// Copies the item's MIME content in 4096-byte chunks into a new file, named with a GUID and
    /// ".eml", in the bad folder. It stops when Read returns 0.
    /// </summary>
    private static void SaveToBadFolder(MailItem mailItem)
    {
		string path = Path.Combine(AppPaths.BadFolder, string.Format("{0}.eml", Guid.NewGuid().ToString()));
		using (FileStream fileStream = File.Create(path))
		{
			using (Stream readStream = mailItem.GetMimeReadStream())
			{
				byte[] buffer = new byte[4096];
				while (true)
				{
					int count = readStream.Read(buffer, 0, buffer.Length);
					if (count <= 0)
					{
						break;
					}
					fileStream.Write(buffer, 0, count);
				}
			}
		}
    }

    /// <summary>
    /// A line counts as empty if it is exactly CRLF or a single bare LF.
    /// </summary>
    private static bool IsEmptyLine(ByteBuffer line)
    {
		if (line.Length != 2 || line[0] != 13 || line[1] != 10)
		{
			return line.Length == 1 && line[0] == 10;
		}
		return true;
    }
}
