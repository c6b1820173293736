extern alias ZalnoNix;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using OutboundConfig = ZalnoNix::DravaZo.Outbound.OutboundConfig;
using OutboundRateLimit = ZalnoNix::DravaZo.Outbound.OutboundRateLimit;
using OutboundServer = ZalnoNix::DravaZo.Outbound.OutboundServer;
using QueueFilter = ZalnoNix::DravaZo.Log.QueueFilter;
using QueueItemCollection = ZalnoNix::ZalnoNix.Log.QueueItemCollection;
using ProxyProtocol = ZalnoNix::DravaZo.Outbound.ProxyProtocol;
using ProxyServer = ZalnoNix::DravaZo.Outbound.ProxyServer;
using SendConnectorCollection = ZalnoNix::DravaZo.Outbound.SendConnectorCollection;
using ServerConnection = ZalnoNix::ZalnoNix.ServerConnection;

/// <summary>
/// Outbound delivery by MX lookup (J10), through SOCKS5 / HTTP CONNECT proxies (J11), connector pause/resume and live data (J17).
/// </summary>
public class DeliveryRouteTests
{
    [Fact]
    public void MxLookupDeliversToTheMxHostAndUnknownDomainBouncesToTheSender()
    {
        using var dns = new HelperProcess("dnsmasq", "--keep-in-foreground --conf-file=/dev/null --no-resolv --no-hosts --pid-file --port=53 --listen-address=127.0.0.1 --bind-interfaces --local=/test/ --mx-host=mx.test,localhost,10", 53);
        using var sink = new SmtpSink(25);
        using var server = StartServer(out var connection);
        new SendConnectorCollection(connection).Create(new OutboundConfig { Name = "mx", AddressSpace = new[] { "mx.test", "nowhere.test", "refused.invalid" }, Server = new OutboundServer { UseDnsMx = true, UseExternalDns = true, ExternalDns = "127.0.0.1" } });

        Pickup(server, "alice@mx.test", "bob@mx.test");
        ServerProcess.WaitFor(() => sink.Messages.Any(m => m.To.Contains("bob@mx.test")));

        Pickup(server, "alice@mx.test", "bob@nowhere.test");
        ServerProcess.WaitFor(() => sink.Messages.Any(m => m.To.Contains("alice@mx.test")));
        var bounce = sink.Messages.Single(m => m.To.Contains("alice@mx.test"));
        Assert.Equal("", bounce.From);
        Assert.Contains("bob@nowhere.test", bounce.Data);
        Assert.Contains("5.1.10", bounce.Data);

        // the DNS server refuses names outside .test: a passing failure, the mail waits in the queue
        Pickup(server, "alice@mx.test", "bob@refused.invalid");
        var queue = new QueueItemCollection(connection);
        ServerProcess.WaitFor(() => { queue.ExecuteQuery(new QueueFilter { Count = 10 }); return queue.Any(i => i.Status.ServerResponse.StartsWith("451 4.4.316")); });
    }

    [Fact]
    public void DeliversThroughSocks5AndHttpConnectProxies()
    {
        using var sink = new SmtpSink();
        using var server = StartServer(out var connection);
        int socksPort = ServerProcess.FreePort(), httpPort = ServerProcess.FreePort();
        string tinyproxyConf = Path.Combine(server.Folder, "tinyproxy.conf");
        File.WriteAllText(tinyproxyConf, $"Port {httpPort}\nListen 127.0.0.1\nTimeout 60\nAllow 127.0.0.1\nConnectPort {sink.Port}\n");
        using var socks = new HelperProcess("microsocks", $"-i 127.0.0.1 -p {socksPort}", socksPort);
        using var http = new HelperProcess("tinyproxy", $"-d -c {tinyproxyConf}", httpPort);
        var connectors = new SendConnectorCollection(connection);
        connectors.Create(new OutboundConfig { Name = "socks", AddressSpace = new[] { "socks.test" }, Server = SmartHost(sink.Port, new ProxyServer { Server = "127.0.0.1", Port = socksPort, Protocol = ProxyProtocol.Socks5 }) });
        connectors.Create(new OutboundConfig { Name = "http", AddressSpace = new[] { "http.test" }, Server = SmartHost(sink.Port, new ProxyServer { Server = "127.0.0.1", Port = httpPort, Protocol = ProxyProtocol.Http }) });

        Pickup(server, "alice@sender.test", "bob@socks.test");
        Pickup(server, "alice@sender.test", "bob@http.test");
        ServerProcess.WaitFor(() => sink.Messages.Count == 2);
        Assert.Contains(sink.Messages, m => m.To.Contains("bob@socks.test"));
        Assert.Contains(sink.Messages, m => m.To.Contains("bob@http.test"));
    }

    [Fact]
    public void PausedConnectorHoldsMailResumeDeliversWithinTheServerMessageRateAndLiveDataShowIt()
    {
        using var sink = new SmtpSink();
        using var server = StartServer(out var connection);
        var connectors = new SendConnectorCollection(connection);
        var connector = connectors.Create(new OutboundConfig { Name = "smart", AddressSpace = new[] { "smart.test" }, Server = SmartHost(sink.Port), Rate = new OutboundRateLimit { MaxPerServerMessageRate = 1 } });
        connector.Pause();
        Assert.True(connector.IsPaused);

        Pickup(server, "alice@sender.test", "bob@smart.test");
        Pickup(server, "alice@sender.test", "carol@smart.test");
        Thread.Sleep(3000);
        Assert.Empty(sink.Messages);

        connector.Resume();
        Assert.False(connector.IsPaused);
        ServerProcess.WaitFor(() => sink.Messages.Count == 1);
        Thread.Sleep(3000);
        Assert.Single(sink.Messages);   // one message per minute to 127.0.0.1
        string id = connector.Config.Id;
        Assert.Equal(1, connectors.GetStatistic(id).MessageSent);
        Assert.Equal(1, connectors.GetStatistic(id).TotalConnections);
        Assert.Contains(connectors.GetServerMessageRate(id), counter => counter.Identifier == "127.0.0.1" && counter.Rate == 1 && counter.MaxRate == 1);
        Assert.Contains(connectors.GetConversation(id), line => line.Contains(sink.Messages.Single().To[0]));
    }

    private static ServerProcess StartServer(out ServerConnection connection)
    {
        var server = new ServerProcess();
        server.WriteReceiveConnectors(ServerProcess.LocalConnector(ServerProcess.FreePort()));
        server.Start();
        connection = server.Connect();
        return server;
    }

    private static OutboundServer SmartHost(int port, ProxyServer proxy = null)
    {
        return new OutboundServer { UseDnsMx = false, Server = "127.0.0.1", Port = port, UseProxy = proxy != null, Proxy = proxy ?? new ProxyServer() };
    }

    private static void Pickup(ServerProcess server, string from, string to)
    {
        File.WriteAllText(Path.Combine(server.Folder, "Pickup", Guid.NewGuid().ToString("N") + ".eml"),
            $"X-Sender: <{from}>\r\nX-Receiver: <{to}>\r\nFrom: {from}\r\nTo: {to}\r\nSubject: route test\r\n\r\nhello {to}\r\n");
    }

    /// <summary>
    /// A test counterpart (DNS server, proxy) run as a process until disposed; ready once its TCP port accepts.
    /// </summary>
    private sealed class HelperProcess : IDisposable
    {
        private readonly Process _process;

        public HelperProcess(string file, string arguments, int port)
        {
            _process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            try
            {
                ServerProcess.WaitFor(() =>
                {
                    try { new TcpClient("127.0.0.1", port).Dispose(); return true; }
                    catch (SocketException) { return false; }
                }, 10);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }
}
