extern alias ZalnoNix;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;
using Xunit;
using ClientConnectors = ZalnoNix::DravaZo.Outbound.SendConnectorCollection;
using ClientDkim = ZalnoNix::DravaZo.Dkim.DkimConfig;
using ClientDkims = ZalnoNix::DravaZo.Dkim.DkimConfigCollection;
using CanonMethod = ZalnoNix::DravaZo.Dkim.DkimCanonMethod;
using HashAlgorithm = ZalnoNix::DravaZo.Dkim.DkimHashAlgorithm;

/// <summary>
/// DKIM (J13, C5): domains managed through the client sign outbound mail; MimeKit verifies the delivered message.
/// </summary>
public class DkimTests
{
    [Fact]
    public void DkimDomainCreatedThroughClientSignsDeliveredMailAndSignatureVerifies()
    {
        using var sink = new SmtpSink();
        using var server = new ServerProcess();
        server.WriteReceiveConnectors(ServerProcess.LocalConnector(ServerProcess.FreePort()));
        server.Start();
        var connection = server.Connect();
        var connectors = new ClientConnectors(connection);
        connectors.ExecuteQuery();
        var outbound = connectors[0].Config;
        outbound.Server.Server = "127.0.0.1";
        outbound.Server.Port = sink.Port;
        outbound.Server.UseDnsMx = false;
        connectors.Set(outbound);

        var dkims = new ClientDkims(connection);
        var relaxed = dkims.Create(new ClientDkim { Domain = "relaxed.test" }, false);
        Assert.Equal(1024, relaxed.KeySize);
        var renewed = dkims.Set(relaxed, true, false);
        Assert.NotEqual(relaxed.PublicKey, renewed.PublicKey);
        var simple = dkims.Create(new ClientDkim { Domain = "simple.test", CanonAlgorithm = CanonMethod.Simple, RsaHashAlgorithm = HashAlgorithm.Sha1, SignedHeaders = "From:To:Subject" }, true);
        Assert.Equal(2048, simple.KeySize);
        Assert.Equal(simple.PublicKey, dkims.Get("simple.test").PublicKey);

        foreach (string domain in new[] { "relaxed.test", "simple.test" })
            PickupTests.Drop(Path.Combine(server.Folder, "Pickup"), domain, $"From: Alice <alice@{domain}>\r\nTo: bob@remote.test\r\nSubject: signed\r\n  by {domain}\r\n\r\nbody  line \t \r\n\r\nend\r\n\r\n\r\n");
        ServerProcess.WaitFor(() => sink.Messages.Count == 2);

        var locator = new KeyLocator { Keys = { ["relaxed.test"] = renewed.PublicKey, ["simple.test"] = simple.PublicKey } };
        var verifier = new DkimVerifier(locator);
        verifier.Enable(DkimSignatureAlgorithm.RsaSha1);
        foreach (var delivered in sink.Messages)
        {
            var message = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(delivered.Data)));
            var signature = message.Headers.Single(h => h.Id == HeaderId.DkimSignature);
            Assert.True(verifier.Verify(message, signature), delivered.Data);
        }
        Assert.Contains(sink.Messages, m => m.Data.Contains("c=simple/simple") && m.Data.Contains("a=rsa-sha1"));

        dkims.Delete("relaxed.test");
        Assert.Null(dkims.Get("relaxed.test"));
        connection.Disconnect();
    }

    private sealed class KeyLocator : DkimPublicKeyLocatorBase
    {
        public Dictionary<string, string> Keys { get; } = new Dictionary<string, string>();

        public override AsymmetricKeyParameter LocatePublicKey(string methods, string domain, string selector, CancellationToken cancellationToken = default)
            => GetPublicKey("v=DKIM1; k=rsa; p=" + Keys[domain]);

        public override Task<AsymmetricKeyParameter> LocatePublicKeyAsync(string methods, string domain, string selector, CancellationToken cancellationToken = default)
            => Task.FromResult(LocatePublicKey(methods, domain, selector, cancellationToken));
    }
}
