extern alias ZalnoNix;

using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ClientDomain = ZalnoNix::DravaZo.Domain.AcceptedDomain;
using ClientDomains = ZalnoNix::DravaZo.Domain.AcceptedDomainCollection;
using ClientPickupFolder = ZalnoNix::DravaZo.Pickup.PickupFolder;
using ClientPickupFolders = ZalnoNix::DravaZo.Pickup.PickupFolderCollection;

/// <summary>
/// Pickup folders (J14, C6): .eml files dropped into a watched folder are queued and delivered; bad ones go to Bad/.
/// </summary>
public class PickupTests
{
    [Fact]
    public void EmlInPickupFolderIsDeliveredToDropFolderAndBadEmlGoesToBad()
    {
        using var server = new ServerProcess();
        server.WriteReceiveConnectors(ServerProcess.LocalConnector(ServerProcess.FreePort()));
        server.Start();
        string drop = Path.Combine(server.Folder, "Drop");
        var connection = server.Connect();
        new ClientDomains(connection).Create(new ClientDomain { Domain = "local.test", Users = new[] { "bob" }, RemoteUsers = new string[0], DropFolder = drop });

        string pickup = Path.Combine(server.Folder, "Pickup");
        Drop(pickup, "bad", "From: alice@sender.test\r\nSubject: nobody\r\n\r\nno recipient\r\n");
        Drop(pickup, "good", "X-Sender: <alice@sender.test>\nX-Receiver: <bob@local.test>\nFrom: alice@sender.test\nTo: someone@else.test\nSubject: picked up\n\nhello from pickup\n");

        ServerProcess.WaitFor(() => Directory.GetFiles(drop, "*.eml").Length == 1 && File.Exists(Path.Combine(server.Folder, "Bad", "bad.eml")));
        string dropped = File.ReadAllText(Directory.GetFiles(drop, "*.eml").Single());
        Assert.Contains("bob@local.test", dropped);
        Assert.Contains("hello from pickup", dropped);
        Assert.DoesNotContain("\n", dropped.Replace("\r\n", ""));
        Assert.Empty(Directory.GetFiles(pickup));

        // a folder created through the client is watched at once
        string extra = Path.Combine(server.Folder, "extra-pickup");
        Directory.CreateDirectory(extra);
        var folders = new ClientPickupFolders(connection);
        folders.Create(new ClientPickupFolder { Path = extra });
        folders.Refresh();
        Assert.Contains(folders, f => f.Path == extra);
        Drop(extra, "second", "From: alice@sender.test\r\nTo: Bob <bob@local.test>\r\nSubject: second\r\n\r\nsecond message\r\n");
        ServerProcess.WaitFor(() => Directory.GetFiles(drop, "*.eml").Length == 2);
        Assert.Empty(Directory.GetFiles(extra));

        // disabled: its watcher stops; deleted: it leaves the list
        var changed = folders.Get(extra);
        changed.IsEnabled = false;
        folders.Set(changed);
        Drop(extra, "third", "To: bob@local.test\r\n\r\nthird\r\n");
        Thread.Sleep(1000);
        Assert.True(File.Exists(Path.Combine(extra, "third.eml")));
        folders.Delete(extra);
        folders.Refresh();
        Assert.DoesNotContain(folders, f => f.Path == extra);
        connection.Disconnect();
    }

    /// <summary>Writes the file under another name first so the watcher never sees it half written.</summary>
    internal static void Drop(string folder, string name, string text)
    {
        File.WriteAllText(Path.Combine(folder, name + ".tmp"), text);
        File.Move(Path.Combine(folder, name + ".tmp"), Path.Combine(folder, name + ".eml"));
    }
}
