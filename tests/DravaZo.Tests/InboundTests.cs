extern alias ZalnoNix;

using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using AcceptedDomain = ZalnoNix::DravaZo.Domain.AcceptedDomain;
using AcceptedDomainCollection = ZalnoNix::DravaZo.Domain.AcceptedDomainCollection;
using InboundConfig = ZalnoNix::DravaZo.Inbound.InboundConfig;
using InboundEndPoint = ZalnoNix::DravaZo.Inbound.InboundEndPoint;
using ReceiveConnectorCollection = ZalnoNix::DravaZo.Inbound.ReceiveConnectorCollection;
using UserCollection = ZalnoNix::DravaZo.User.UserCollection;
using UserConfig = ZalnoNix::DravaZo.User.UserConfig;

public class InboundTests
{
    [Fact]
    public void StoresMailForAcceptedDomainChecksAuthAndRelayAndShowsStatistics()
    {
        using var server = new ServerProcess();
        int port = ServerProcess.FreePort();
        int listedPort = ServerProcess.FreePort();
        server.WriteReceiveConnectors(new { Id = "main", Addresses = new[] { new { Address = "127.0.0.1", Port = port } } }, new
        {
            Id = "listed",
            Addresses = new[] { new { Address = "127.0.0.1", Port = listedPort } },
            ConnectionIPAddress = new { Control = 1, IPAddressList = new[] { "", "127.0.0.0/8" } },
            RelayIPAddress = new { Control = 0, IPAddressList = new[] { "10.0.0.0/8", "10.1.0.0/-1" } },
        });
        server.Start();
        var admin = server.Connect();
        new AcceptedDomainCollection(admin).Create(new AcceptedDomain { Domain = "example.com", IsEnabled = true, AcceptOthers = true });
        new UserCollection(admin).Create(new UserConfig { User = "alice", Password = "secret", IsEnabled = true });

        using (var smtp = new SmtpTestClient(port))
        {
            Assert.StartsWith("220", smtp.Banner);
            Assert.DoesNotContain("<Version>", smtp.Banner);
            smtp.Send("EHLO client.test");
            Assert.StartsWith("250", smtp.Send("MAIL FROM:<sender@remote.test>"));
            Assert.StartsWith("550 5.7.1", smtp.Send("RCPT TO:<someone@other.test>"));
            Assert.StartsWith("250", smtp.Send("RCPT TO:<bob@example.com>"));
            Assert.StartsWith("354", smtp.Send("DATA"));
            Assert.StartsWith("250", smtp.Send("Subject: inbound\r\n\r\n..dotted line\r\n."));

            Assert.StartsWith("334", smtp.Send("AUTH LOGIN"));
            smtp.Send(SmtpTestClient.Base64("alice"));
            Assert.StartsWith("535", smtp.Send(SmtpTestClient.Base64("wrong")));
            smtp.Send("AUTH LOGIN");
            smtp.Send(SmtpTestClient.Base64("alice"));
            Assert.StartsWith("235", smtp.Send(SmtpTestClient.Base64("secret")));
            smtp.Send("MAIL FROM:<alice@example.com>");
            Assert.StartsWith("250", smtp.Send("RCPT TO:<someone@other.test>"));
            smtp.Send("QUIT");
        }

        using (var smtp = new SmtpTestClient(listedPort))
        {
            smtp.Send("EHLO client.test");
            smtp.Send("MAIL FROM:<sender@remote.test>");
            Assert.StartsWith("250", smtp.Send("RCPT TO:<someone@other.test>"));
        }

        string dropFolder = Path.Combine(server.Folder, "Drop");
        ServerProcess.WaitFor(() => Directory.Exists(dropFolder) && Directory.GetFiles(dropFolder, "*.eml").Length == 1);
        string stored = File.ReadAllText(Directory.GetFiles(dropFolder, "*.eml")[0]);
        Assert.Contains("Received: from client.test ([127.0.0.1])", stored);
        Assert.Contains("\r\n.dotted line\r\n", stored);

        var connectors = new ReceiveConnectorCollection(admin);
        ServerProcess.WaitFor(() => connectors.GetStatistic("main").ConConnections == 0);
        var statistic = connectors.GetStatistic("main");
        Assert.Equal(1, statistic.TotalConnections);
        Assert.Equal(1, statistic.MessageReceived);
        Assert.Contains(connectors.GetConversation("main"), line => line.Contains("RCPT TO:<bob@example.com>"));
        Assert.Contains(connectors.GetIPMessageRate("main"), rate => rate.Identifier == "127.0.0.1" && rate.Rate == 1);

        // the conversation keeps the last 64 sessions, however often it is read
        for (int i = 0; i < 64; i++)
            using (var smtp = new SmtpTestClient(port))
                smtp.Send("QUIT");
        ServerProcess.WaitFor(() => connectors.GetConversation("main").Length == 66);
        Assert.Equal(66, connectors.GetConversation("main").Length);
    }

    [Fact]
    public void StartTlsAndImplicitTlsWithCertificateNamedByThumbprint()
    {
        using var certificate = SmtpSink.CreateCertificate();
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            using var server = new ServerProcess();
            server.Start();
            int port = ServerProcess.FreePort(), sslPort = ServerProcess.FreePort();
            var config = new InboundConfig
            {
                Name = "Tls",
                Banner = "220 <ServerName> ready",
                Addresses = new[] { new InboundEndPoint { Address = "127.0.0.1", Port = port } },
                SslAddresses = new[] { new InboundEndPoint { Address = "127.0.0.1", Port = sslPort } },
            };
            config.Certificate.Thumbprint = certificate.Thumbprint;
            Assert.True(new ReceiveConnectorCollection(server.Connect()).Create(config).IsRunning);

            using (var smtp = new SmtpTestClient(port))
            {
                Assert.Contains("STARTTLS", smtp.Send("EHLO client.test"));
                Assert.StartsWith("220", smtp.StartTls());
                Assert.StartsWith("503", smtp.Send("MAIL FROM:<a@remote.test>"));
                Assert.DoesNotContain("STARTTLS", smtp.Send("EHLO client.test"));
            }
            using (var smtp = new SmtpTestClient(sslPort, implicitTls: true))
            {
                Assert.StartsWith("220", smtp.Banner);
                Assert.StartsWith("250", smtp.Send("EHLO client.test"));
            }
        }
        finally
        {
            store.Remove(certificate);
        }
    }

    [Fact]
    public void TestModeQueuesForTestAndConnectionAndMessageLimitsHoldUntilAborted()
    {
        using var server = new ServerProcess();
        int port = ServerProcess.FreePort();
        server.WriteReceiveConnectors(new
        {
            Id = "main",
            Addresses = new[] { new { Address = "127.0.0.1", Port = port } },
            Limit = new { MaxConnectionPerIPAddress = 1 },
            LimitRules = new[] { new { Identity = "127.0.0.1", MaxConnection = 1, MessageRateLimit = 1 } },
        });
        server.Start("/t");
        var connectors = new ReceiveConnectorCollection(server.Connect());

        using var first = new SmtpTestClient(port);
        using (var second = new SmtpTestClient(port))
            Assert.StartsWith("421", second.Banner);
        Assert.StartsWith("250 2.2.0 Queued email for test", first.SendMail("a@remote.test", new[] { "b@other.test" }, "Subject: t"));
        Assert.StartsWith("500", first.Send(""));
        Assert.StartsWith("450", first.Send("MAIL FROM:<a@remote.test>"));
        Assert.Contains(connectors.GetConnections("main"), c => c.Identifier == "127.0.0.1" && c.Connections == 1);

        // a reset keeps the count of the connection still open
        connectors.ResetStatistic("main");
        connectors.AbortConnection("main", "127.0.0.1");
        Assert.Null(first.ReadReply());
        ServerProcess.WaitFor(() => connectors.GetStatistic("main").ConConnections == 0);
        using (var third = new SmtpTestClient(port))
        {
            Assert.StartsWith("220", third.Banner);
            Assert.Equal(1, connectors.GetStatistic("main").ConConnections);
        }
    }

    [Fact]
    public void DisabledDomainIsRefusedAtRcptAndConnectorLimitsAreAnswered()
    {
        using var server = new ServerProcess();
        server.Start();
        var admin = server.Connect();
        var domains = new AcceptedDomainCollection(admin);
        domains.Create(new AcceptedDomain { Domain = "example.com", IsEnabled = false, AcceptOthers = true });
        int port = ServerProcess.FreePort();
        var config = new InboundConfig { Name = "Limited", ConnectionRequireSsl = true, Addresses = new[] { new InboundEndPoint { Address = "127.0.0.1", Port = port } } };
        config.Limit.MaxRecipientsPerMessage = 1;
        config.Limit.MaxMessageSize = 1;
        config.Limit.MaxMessagesPerConnection = 1;
        var connectors = new ReceiveConnectorCollection(admin);
        config = connectors.Create(config).Config;

        using (var smtp = new SmtpTestClient(port))
        {
            Assert.Contains("250-SIZE 1048576", smtp.Send("EHLO client.test"));
            Assert.StartsWith("530 5.7.0", smtp.Send("MAIL FROM:<a@remote.test>"));
            Assert.StartsWith("530 5.7.0", smtp.Send("AUTH LOGIN"));
        }
        config.ConnectionRequireSsl = false;
        connectors.Set(config);
        using (var smtp = new SmtpTestClient(port))
        {
            smtp.Send("EHLO client.test");
            smtp.Send("MAIL FROM:<a@remote.test>");
            Assert.StartsWith("550 5.7.1", smtp.Send("RCPT TO:<bob@example.com>"));
            domains.Set(new AcceptedDomain { Domain = "example.com", IsEnabled = true, AcceptOthers = true });
            Assert.StartsWith("250", smtp.Send("RCPT TO:<bob@example.com>"));
            Assert.StartsWith("452 4.5.3", smtp.Send("RCPT TO:<carol@example.com>"));
            smtp.Send("DATA");
            string body = string.Join("\r\n", Enumerable.Repeat(new string('x', 998), 1100));
            Assert.StartsWith("552 5.3.4", smtp.Send("Subject: big\r\n\r\n" + body + "\r\n."));
            Assert.StartsWith("250", smtp.SendMail("a@remote.test", new[] { "bob@example.com" }, "Subject: small"));
            Assert.StartsWith("421 4.7.0", smtp.Send("MAIL FROM:<a@remote.test>"));
            Assert.Null(smtp.ReadReply());
        }

        string dropFolder = Path.Combine(server.Folder, "Drop");
        ServerProcess.WaitFor(() => Directory.Exists(dropFolder) && Directory.GetFiles(dropFolder, "*.eml").Length == 1);
        Assert.Contains("Subject: small", File.ReadAllText(Directory.GetFiles(dropFolder, "*.eml").Single()));
    }
}
