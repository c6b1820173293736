extern alias ZalnoNix;

using System;
using System.Linq;
using Xunit;
using AcceptedDomain = ZalnoNix::DravaZo.Domain.AcceptedDomain;
using AcceptedDomainCollection = ZalnoNix::DravaZo.Domain.AcceptedDomainCollection;
using JournalCollection = ZalnoNix::DravaZo.Log.JournalCollection;
using JournalFilter = ZalnoNix::DravaZo.Log.JournalFilter;
using RoutingRule = ZalnoNix::DravaZo.Routing.RoutingRule;
using RoutingRuleCollection = ZalnoNix::ZalnoNix.Routing.RoutingRuleCollection;
using ServerConnection = ZalnoNix::ZalnoNix.ServerConnection;
using UserCollection = ZalnoNix::DravaZo.User.UserCollection;
using UserConfig = ZalnoNix::DravaZo.User.UserConfig;

/// <summary>
/// The management client library over the pipe against the started server, one test per collection.
/// </summary>
public class ClientTests
{
    private static ServerProcess StartServer(out ServerConnection connection)
    {
        var server = new ServerProcess();
        server.WriteReceiveConnectors(ServerProcess.LocalConnector(ServerProcess.FreePort()));
        server.Start();
        connection = server.Connect();
        return server;
    }

    [Fact]
    public void AcceptedDomainsCreateGetSetListDeleteAndDefaultDropFolder()
    {
        using var server = StartServer(out var connection);
        var domains = new AcceptedDomainCollection(connection);
        string drop = domains.GetDefaultDropFolder();
        Assert.Equal(System.IO.Path.Combine(server.Folder, "Drop"), drop);

        domains.Create(new AcceptedDomain { Domain = "client.test", IsEnabled = true });
        Assert.True(domains.Get("client.test").IsEnabled);

        domains.Set(new AcceptedDomain { Domain = "client.test", IsEnabled = false, Users = new[] { "bob" }, RemoteUsers = new[] { "carol" }, RejectUsers = new[] { "mallory" }, DropFolder = drop });
        var stored = domains.Get("client.test");
        Assert.False(stored.IsEnabled);
        Assert.Equal(new[] { "bob" }, stored.Users);
        Assert.Equal(new[] { "mallory" }, stored.RejectedUsers);
        Assert.Equal(drop, stored.DropFolder);

        Assert.Equal(1, new AcceptedDomainCollection(connection).ExecuteQuery());
        domains.Delete("client.test");
        Assert.Equal(0, new AcceptedDomainCollection(connection).ExecuteQuery());
        Assert.Equal("Domain client.test not found!", Assert.Throws<Exception>(() => domains.Get("client.test")).Message);
    }

    [Fact]
    public void UsersCreateGetSetChangePasswordCountListDeleteKeepPasswordOnRoundTrip()
    {
        using var server = StartServer(out var connection);
        var users = new UserCollection(connection);
        users.Create(new UserConfig { User = "alice", Password = "secret1", IsEnabled = true });
        users.Create(new UserConfig { User = "bob", Password = "secret2", IsEnabled = true });
        // two threads on one connection each get the answer to their own request
        System.Threading.Tasks.Parallel.For(0, 200, i => Assert.Equal(i % 2 == 0 ? "alice" : "bob", users.Get(i % 2 == 0 ? "alice" : "bob").User));
        Assert.Equal("User alice has been existed!", Assert.Throws<Exception>(() => users.Create(new UserConfig { User = "alice", Password = "x" })).Message);

        var alice = users.Get("alice");
        string hash = alice.Password;
        Assert.NotEqual("secret1", hash);
        alice.MaxMessagesPerMinute = 7;
        Assert.Equal(7, users.Set(alice).MaxMessagesPerMinute);
        alice = users.Get("alice");
        Assert.Equal(7, alice.MaxMessagesPerMinute);
        Assert.Equal(hash, alice.Password);

        users.ChangePassword("alice", "secret3");
        Assert.NotEqual(hash, users.Get("alice").Password);

        Assert.Equal(2, users.GetCount(""));
        Assert.Equal(1, users.GetCount("al"));
        users.ExecuteQuery("", 0, 10);
        Assert.Equal(new[] { "alice", "bob" }, users.Select(u => u.User).OrderBy(u => u));

        users.Delete("bob");
        Assert.Equal(1, users.GetCount(""));
        Assert.Equal("User: bob not found!", Assert.Throws<Exception>(() => users.Get("bob")).Message);
    }

    [Fact]
    public void RoutingRulesCreateSetListDeleteAndKeptAcrossRestart()
    {
        using var server = StartServer(out var connection);
        var rules = new RoutingRuleCollection(connection);
        var rule = rules.Create(new RoutingRule { Name = "first", IsEnabled = true, RecipientList = new[] { "*@far.test" }, ConnectorId = "c1" });
        rules.Create(new RoutingRule { Name = "second", ConnectorId = "c2" });
        rule.Name = "renamed";
        rules.Set(rule);
        Assert.Equal("Rule Id not found!", Assert.Throws<Exception>(() => rules.Set(new RoutingRule { Id = "missing" })).Message);

        server.Stop();
        server.Start();
        connection = server.Connect();
        rules = new RoutingRuleCollection(connection);
        Assert.Equal(2, rules.ExecuteQuery());
        var stored = rules.Get(rule.Id);
        Assert.Equal("renamed", stored.Name);
        Assert.Equal(new[] { "*@far.test" }, stored.RecipientList);
        Assert.Equal("c1", stored.ConnectorId);

        rules.Delete(rule.Id);
        rules.ExecuteQuery();
        Assert.Equal(new[] { "second" }, rules.Select(r => r.Name));
        Assert.Equal("Rule Id not found!", Assert.Throws<Exception>(() => rules.Get(rule.Id)).Message);
    }

    [Fact]
    public void JournalConfigGetSetAndCountListOfOneMessage()
    {
        using var server = new ServerProcess();
        int port = ServerProcess.FreePort();
        server.WriteReceiveConnectors(ServerProcess.LocalConnector(port));
        server.Start();
        var connection = server.Connect();
        var journal = new JournalCollection(connection);
        var config = journal.GetConfig();
        config.ExpirationHours = 5;
        config.Header1 = "X-Client-Test";
        journal.SetConfig(config);
        config = journal.GetConfig();
        Assert.Equal(5, config.ExpirationHours);
        Assert.Equal("X-Client-Test", config.Header1);

        new AcceptedDomainCollection(connection).Create(new AcceptedDomain { Domain = "client.test", IsEnabled = true, AcceptOthers = true });
        using (var smtp = new SmtpTestClient(port))
            Assert.StartsWith("250", smtp.SendMail("a@remote.test", new[] { "bob@client.test" }, "X-Client-Test: tagged\r\nSubject: journal"));
        var filter = new JournalFilter { Count = 10, OrderBy = "" };
        ServerProcess.WaitFor(() => journal.GetCount(filter) == 1);
        journal.ExecuteQuery(filter);
        Assert.Equal("bob@client.test", journal.Single().Message.Recipient);
        Assert.Equal("tagged", journal.Single().Message.Header1);
    }
}
