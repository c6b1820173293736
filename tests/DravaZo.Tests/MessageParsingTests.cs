using System.IO;
using System.Text;
using DravaZo.Mime;
using Xunit;
using ByteBuffer = ByteString;

/// <summary>
/// The rules the SMTP and pickup jobs rest on: envelope parameters, addresses, and the stored message's headers.
/// </summary>
public class MessageParsingTests
{
    [Fact]
    public void MailFromAndRcptToParametersAndAddresses()
    {
        Assert.True(AddressParser.TryParseMailFrom("<a@b.com> RET=HDRS ENVID=x1", out var path, out var envid, out var format));
        Assert.Equal("a@b.com", path.ToString());
        Assert.Equal("x1", envid);
        Assert.Equal(DsnFormatRequested.Headers, format);

        Assert.True(AddressParser.TryParseMailFrom("<>", out path, out envid, out format));
        Assert.Equal(RoutingAddress.NullReversePath, path);
        Assert.NotEqual(RoutingAddress.Empty, path);
        Assert.Equal("<>", path.ToString());

        Assert.True(AddressParser.TryParseMailFrom("bare@b.com", out path, out envid, out format));
        Assert.Equal("b.com", path.DomainPart);
        Assert.False(AddressParser.TryParseMailFrom("<not an address>", out path, out envid, out format));

        Assert.True(AddressParser.TryParseRcptTo("<c@d.com> NOTIFY=SUCCESS,FAILURE ORCPT=rfc822;c@d.com", out var rcpt));
        Assert.Equal("c", rcpt.Address.LocalPart);
        Assert.Equal(DsnTypeRequested.Success | DsnTypeRequested.Failure, rcpt.RequestedDsn);
        Assert.Equal("rfc822;c@d.com", rcpt.OriginalRecipient);
        Assert.False(AddressParser.TryParseRcptTo("<>", out rcpt));
        Assert.False(AddressParser.TryParseRcptTo("<c@>", out rcpt));
    }

    [Fact]
    public void StoredMessageHeadersRoundTrip()
    {
        string headers = "Received: from a\r\n\tby b; Thu, 10 Dec 2026 10:00:00 +0000\r\nSubject: Hello\r\nTo: x@y.test\nBcc: hidden@y.test\r\n\r\n";
        var item = new MailItem();
        Directory.CreateDirectory(Path.GetDirectoryName(item.GetLocalFilePath()));
        using (var stream = item.CreateWriteStream())
        {
            byte[] data = Encoding.ASCII.GetBytes(headers + "Body line\r\n");
            stream.Write(data, 0, data.Length);
        }

        item.LoadHeaders();
        File.Delete(item.GetLocalFilePath());

        Assert.Equal(headers, item.Headers.ToBuffer(true).ToString());
        Assert.Equal("from a by b; Thu, 10 Dec 2026 10:00:00 +0000", item.ParseHeader("received").Replace("\t", " "));
        Assert.Equal(string.Empty, item.ParseHeader("Cc"));
        Assert.Empty(item.Headers.GetValues((ByteBuffer)"Cc"));

        item.Headers.Remove((ByteBuffer)"Bcc");
        item.Headers.Set((ByteBuffer)"Subject", (ByteBuffer)"Changed");
        Assert.Equal("Received: from a\r\n\tby b; Thu, 10 Dec 2026 10:00:00 +0000\r\nSubject: Changed\r\nTo: x@y.test\n", item.Headers.ToBuffer(false).ToString());
    }
}
