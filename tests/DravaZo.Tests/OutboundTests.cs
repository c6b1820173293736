extern alias ZalnoNix;

using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;
using ClientJournal = ZalnoNix::DravaZo.Log.JournalCollection;
using ClientJournalFilter = ZalnoNix::DravaZo.Log.JournalFilter;
using ClientJournalItem = ZalnoNix::DravaZo.Log.JournalItem;
using ClientQueueFilter = ZalnoNix::DravaZo.Log.QueueFilter;
using ClientQueueItems = ZalnoNix::ZalnoNix.Log.QueueItemCollection;
using ClientQueueStatuses = ZalnoNix::ZalnoNix.Log.QueueStatusCollection;
using MessageStatus = ZalnoNix::DravaZo.Log.MessageStatus;

/// <summary>
/// Outbound delivery (J7, J8, J9, J12, J15, J16, J19): mail injected through the pickup folder leaves through
/// send connectors to SmtpSink servers on 127.0.0.1, or is dropped into an accepted domain's drop folder.
/// </summary>
public class OutboundTests
{
    [Fact]
    public void SmartHostDeliveryUsesStartTlsAndAuthAndIsJournaled()
    {
        var certificate = SmtpSink.CreateCertificate();
        // a reply of a bare code ("250" without text) is legal SMTP
        using var sink = new SmtpSink { Certificate = certificate, User = "relay", Password = "secret", RcptReply = address => "250" };
        // SslOption Auto (the default) with a certificate nobody trusts: TLS fails and the connector falls back to plain SMTP
        using var untrusted = new SmtpSink { Certificate = SmtpSink.CreateCertificate() };
        using var implicitTls = new SmtpSink { Certificate = certificate, ImplicitTls = true };
        using var server = NewServer(
            Connector("smart", sink.Port, new[] { "*" }, server: new { RequireAuth = true, User = "relay", Password = "secret", SslOption = 1 }),
            Connector("auto", untrusted.Port, new[] { "auto.test" }),
            Connector("implicit", implicitTls.Port, new[] { "implicit.test" }, server: new { SslOption = 2 }));
        // the server checks the sink's certificate against the trusted roots: trust it for this process only
        string trusted = Path.Combine(server.Folder, "sink.pem");
        File.WriteAllText(trusted, certificate.ExportCertificatePem());
        server.Environment["SSL_CERT_FILE"] = trusted;
        server.Start();

        Inject(server, "alice@src.test", "bob@dest.test", "carol@auto.test", "dave@implicit.test");

        ServerProcess.WaitFor(() => sink.Messages.Count == 1 && untrusted.Messages.Count == 1 && implicitTls.Messages.Count == 1);
        Assert.True(implicitTls.Messages.Single().Tls);
        Assert.False(untrusted.Messages.Single().Tls);
        Assert.Contains("Subject: to bob@dest.test, carol@auto.test, dave@implicit.test", untrusted.Messages.Single().Data);
        var message = sink.Messages.Single();
        Assert.True(message.Tls);
        Assert.Equal("relay", message.User);
        Assert.Equal(new[] { "bob@dest.test" }, message.To);
        Assert.Contains("Subject: to bob@dest.test", message.Data);
        var entry = WaitForJournal(server, "bob@dest.test");
        Assert.Equal(MessageStatus.Delivered, entry.Status.Status);
        Assert.Equal("smart", entry.Status.SendConnector);
    }

    [Fact]
    public void LocalUsersAreDroppedIntoTheirDomainFolderAndOthersLeaveBySendConnector()
    {
        using var sink = new SmtpSink();
        using var server = NewServer(Connector("out", sink.Port, new[] { "*" }));
        string one = Path.Combine(server.Folder, "Drop", "one");
        string two = Path.Combine(server.Folder, "Drop", "two");
        Directory.CreateDirectory(one);
        Directory.CreateDirectory(two);
        WriteConfig(server, "Domain/d.one.test.json", new { Domain = "one.test", Users = new[] { "bob" }, DropFolder = one });
        WriteConfig(server, "Domain/d.two.test.json", new { Domain = "two.test", AcceptOthers = true, DropFolder = two });
        // success is reported for recipients that did not ask for notices
        WriteConfig(server, "Outbound/DropConnectors.json", new { DefaultReports = 3 });
        server.Start();

        Inject(server, "alice@src.test", "bob@one.test", "carol@two.test", "mallory@one.test");

        ServerProcess.WaitFor(() => Directory.GetFiles(one).Length == 1 && Directory.GetFiles(two).Length == 1 && sink.Messages.Count == 3);
        Assert.Contains(sink.Messages, m => m.From == "" && m.Data.Contains("Final-Recipient: rfc822;bob@one.test") && m.Data.Contains("Action: delivered"));
        string dropped = File.ReadAllText(Directory.GetFiles(one).Single());
        Assert.StartsWith("X-Sender: <alice@src.test>\r\nX-Receiver: <bob@one.test>\r\n", dropped);
        Assert.Contains("Subject: to bob@one.test", dropped);
        Assert.Contains("X-Receiver: <carol@two.test>", File.ReadAllText(Directory.GetFiles(two).Single()));
        Assert.Equal(new[] { "mallory@one.test" }, sink.Messages.Single(m => m.From != "").To);
        Assert.Equal(MessageStatus.Dropped, WaitForJournal(server, "carol@two.test").Status.Status);
    }

    [Fact]
    public void RoutingRulesAndAddressSpacesChooseTheSendConnector()
    {
        using var sinkA = new SmtpSink();
        using var sinkB = new SmtpSink();
        using var sinkC = new SmtpSink();
        using var server = NewServer(
            Connector("A", sinkA.Port, new[] { "*.a.test" }),
            Connector("B", sinkB.Port, new[] { "*" }),
            Connector("C", sinkC.Port, new[] { "c.test" }));
        WriteConfig(server, "Routing/Rules.json", new object[]
        {
            // a recipient condition without a list matches no recipient
            new { Id = "r0", Name = "0 no list", SenderCondition = 0, RecipientCondition = 1, RecipientList = (string[])null, ConnectorId = "C" },
            // any sender (All = 0), listed recipient (InList = 1)
            new { Id = "r1", Name = "1 vip", SenderCondition = 0, RecipientCondition = 1, RecipientList = new[] { "vip@*" }, ConnectorId = "C" },
            // listed sender, any recipient
            new { Id = "r2", Name = "2 boss", SenderCondition = 1, SenderList = new[] { "boss@src.test" }, RecipientCondition = 0, ConnectorId = "A" },
            // any sender except the listed ones
            new { Id = "r3", Name = "3 not boss", SenderCondition = 2, SenderList = new[] { "boss@src.test" }, RecipientCondition = 1, RecipientList = new[] { "*@rule.test" }, ConnectorId = "C" },
        });
        server.Start();

        Inject(server, "alice@src.test", "u@a.test", "u@sub.a.test", "u@other.test", "vip@other.test", "u@rule.test");
        Inject(server, "Boss@SRC.test", "w@other.test", "w@rule.test");

        ServerProcess.WaitFor(() => sinkA.Messages.Count + sinkB.Messages.Count + sinkC.Messages.Count == 7);
        Assert.Equal(new[] { "u@a.test", "u@sub.a.test", "w@other.test", "w@rule.test" }, Recipients(sinkA));
        Assert.Equal(new[] { "u@other.test" }, Recipients(sinkB));
        Assert.Equal(new[] { "u@rule.test", "vip@other.test" }, Recipients(sinkC));
    }

    [Fact]
    public void TemporaryFailureIsRetriedAndPermanentFailureExpiryAndNoRouteBounceToTheSender()
    {
        int laterReplies = 0;
        using var sink = new SmtpSink
        {
            RcptReply = address => address.StartsWith("bad@") ? "550 5.1.1 no such user here"
                : address.StartsWith("slow@") || (address.StartsWith("later@") && laterReplies++ == 0) ? "451 4.7.1 try again later"
                : "250 OK",
        };
        // the first retry waits the first interval (0 minutes), the second one an hour
        using var server = NewServer(
            Connector("main", sink.Port, new[] { "src.test", "dest.test" }, delivery: new { RetryIntervalMinutes = new[] { 0, 60 } }),
            Connector("expire", sink.Port, new[] { "expire.test" }, delivery: new { ExpirationMinutes = 0 }));
        server.Start();

        Inject(server, "alice@src.test", "later@dest.test", "bad@dest.test", "slow@expire.test", "u@nowhere.test");

        ServerProcess.WaitFor(() => sink.Messages.Count == 4);
        Assert.Single(sink.Messages, m => m.To.SequenceEqual(new[] { "later@dest.test" }) && m.From == "alice@src.test");
        var reports = sink.Messages.Where(m => m.From == "" && m.To.SequenceEqual(new[] { "alice@src.test" })).Select(m => m.Data).ToArray();
        Assert.Equal(3, reports.Length);
        Assert.All(reports, r => Assert.Contains("Reporting-MTA: dns; ", r));
        Assert.Contains(reports, r => r.Contains("Final-Recipient: rfc822;bad@dest.test") && r.Contains("Diagnostic-Code: smtp; 550 5.1.1 no such user here"));
        Assert.Contains(reports, r => r.Contains("Final-Recipient: rfc822;slow@expire.test") && r.Contains("Diagnostic-Code: smtp; 451 4.7.1 try again later"));
        Assert.Contains(reports, r => r.Contains("Final-Recipient: rfc822;u@nowhere.test") && r.Contains("no available send connector found"));
        Assert.Equal(2, laterReplies);
        Assert.Equal(MessageStatus.Failed, WaitForJournal(server, "bad@dest.test").Status.Status);
    }

    [Fact]
    public void SuccessAndDelayNoticesAreSentOnlyWhenRequested()
    {
        int slowReplies = 0;
        using var sink = new SmtpSink { RcptReply = address => address.StartsWith("slow@") && slowReplies++ == 0 ? "451 4.7.1 try again later" : "250 OK" };
        using var server = NewServer(Connector("main", sink.Port, new[] { "*" }, delivery: new { RetryIntervalMinutes = new[] { 0 }, DelayNotificationMinutes = 0 }));
        server.Start();

        // the sink does not offer DSN, so the server itself reports success ("relayed")
        PickupTests.Drop(Path.Combine(server.Folder, "Pickup"), "notify", "X-Sender: <alice@src.test>\r\nX-Receiver: <ok@dest.test> NOTIFY=SUCCESS\r\n"
            + "X-Receiver: <slow@dest.test> NOTIFY=DELAY\r\nX-Receiver: <plain@dest.test>\r\nSubject: notify\r\n\r\nbody\r\n");

        ServerProcess.WaitFor(() => sink.Messages.Count(m => m.From == "") == 2 && sink.Messages.Any(m => m.To.Contains("slow@dest.test")));
        Assert.Equal(MessageStatus.Delivered, WaitForJournal(server, "slow@dest.test").Status.Status);
        var reports = sink.Messages.Where(m => m.From == "" && m.To.SequenceEqual(new[] { "alice@src.test" })).Select(m => m.Data.Split("\r\n\r\n")).ToArray();
        Assert.Equal(2, reports.Length);
        Assert.Contains(reports, r => r[0].Contains("Subject: Delivery Notification (relayed) for ok@dest.test") && r[0].Contains("Content-Type: multipart/report")
            && string.Join("", r).Contains("Action: delivered"));
        Assert.Contains(reports, r => r[0].Contains("Subject: Delivery Notification (delay) for slow@dest.test") && string.Join("", r).Contains("Action: delayed\r\nStatus: 4.7.1"));
    }

    [Fact]
    public void QueueViewerListsWaitingMailAndAbortAndClearRemoveIt()
    {
        using var server = NewServer(Connector("down", ServerProcess.FreePort(), new[] { "*" }));
        server.Start();
        foreach (string recipient in new[] { "q@abort.test", "q@keep.test", "q@clear.test" })
            Inject(server, "alice@src.test", recipient);

        var connection = server.Connect();
        var items = new ClientQueueItems(connection);
        var all = new ClientQueueFilter { Count = 10 };
        ServerProcess.WaitFor(() => { items.ExecuteQuery(all); return items.Count == 3 && items.All(i => i.Status.DeliveryAttempts == 1); });
        Assert.Equal(3, items.GetCount(all));
        Assert.All(items, i => Assert.Contains("451", i.Status.ServerResponse));
        var statuses = new ClientQueueStatuses(connection);
        statuses.ExecuteQuery(all);
        Assert.Equal(new[] { "abort.test", "clear.test", "keep.test" }, statuses.Select(s => s.AddressSpace).OrderBy(s => s));
        Assert.All(statuses, s => Assert.Equal(1, s.Count));

        items.AbortMessage(new[] { items.Single(i => i.Message.Recipient == "q@abort.test").Message.RecipientId });
        items.ClearQueue("clear.test");

        items.ExecuteQuery(all);
        Assert.Equal("q@keep.test", items.Single().Message.Recipient);
        Assert.Equal(1, statuses.GetCount(all));
        var aborted = WaitForJournal(server, "q@abort.test");
        Assert.Equal(MessageStatus.Failed, aborted.Status.Status);
        Assert.Contains("aborted by administrator", aborted.Status.ServerResponse);
        connection.Disconnect();
    }

    [Fact]
    public void MailQueuedWhileTheTargetIsDownIsDeliveredAfterRestart()
    {
        int port = ServerProcess.FreePort();
        using var server = NewServer(Connector("later", port, new[] { "*" }, delivery: new { RetryIntervalMinutes = new[] { 0 } }));
        server.Start();
        Inject(server, "alice@src.test", "bob@dest.test");
        ServerProcess.WaitFor(() => Directory.GetFiles(Path.Combine(server.Folder, "Pickup")).Length == 0 && Directory.GetFiles(Path.Combine(server.Folder, "Queue")).Length == 1);
        server.Stop();

        using var sink = new SmtpSink(port);
        server.Start();

        ServerProcess.WaitFor(() => sink.Messages.Count == 1);
        Assert.Equal(new[] { "bob@dest.test" }, sink.Messages.Single().To);
        ServerProcess.WaitFor(() => Directory.GetFiles(Path.Combine(server.Folder, "Queue")).Length == 0);
    }

    private static ServerProcess NewServer(params object[] sendConnectors)
    {
        var server = new ServerProcess();
        server.WriteReceiveConnectors(ServerProcess.LocalConnector(ServerProcess.FreePort()));
        WriteConfig(server, "Outbound/SendConnectors.json", sendConnectors);
        return server;
    }

    /// <summary>A send connector to a smart host on 127.0.0.1; server and delivery override parts of its settings.</summary>
    private static object Connector(string id, int port, string[] addressSpace, object delivery = null, object server = null)
    {
        var config = Newtonsoft.Json.Linq.JObject.FromObject(new
        {
            Id = id,
            Name = id,
            AddressSpace = addressSpace,
            Server = new { Server = "127.0.0.1", Port = port, UseDnsMx = false },
        });
        if (server != null)
            ((Newtonsoft.Json.Linq.JObject)config["Server"]).Merge(Newtonsoft.Json.Linq.JObject.FromObject(server));
        if (delivery != null)
            config["DeliveryConfig"] = Newtonsoft.Json.Linq.JObject.FromObject(delivery);
        return config;
    }

    private static void WriteConfig(ServerProcess server, string relativePath, object value)
    {
        string path = Path.Combine(server.Folder, "Config", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonConvert.SerializeObject(value));
    }

    private static void Inject(ServerProcess server, string from, params string[] to)
    {
        string envelope = string.Concat(to.Select(r => "X-Receiver: <" + r + ">\r\n"));
        PickupTests.Drop(Path.Combine(server.Folder, "Pickup"), Guid.NewGuid().ToString("N"),
            "X-Sender: <" + from + ">\r\n" + envelope + "From: " + from + "\r\nSubject: to " + string.Join(", ", to) + "\r\n\r\nbody\r\n");
    }

    private static string[] Recipients(SmtpSink sink) => sink.Messages.SelectMany(m => m.To).OrderBy(r => r).ToArray();

    private static ClientJournalItem WaitForJournal(ServerProcess server, string recipient)
    {
        var connection = server.Connect();
        var journal = new ClientJournal(connection);
        ServerProcess.WaitFor(() => { journal.ExecuteQuery(new ClientJournalFilter { Recipient = recipient, Count = 10 }); return journal.Count > 0; });
        connection.Disconnect();
        return journal.Single();
    }
}
