extern alias ZalnoNix;

using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class StartupTests
{
    [Fact]
    public void ServerStartsCreatesFoldersAnswersPingAndRefusesSecondInstance()
    {
        using var server = new ServerProcess();
        server.WriteReceiveConnectors(ServerProcess.LocalConnector(ServerProcess.FreePort()));
        server.Start();

        foreach (string folder in new[] { "Config", "Db", "Queue", "Log", "Pickup", "Drop", "Bad" })
            Assert.True(Directory.Exists(Path.Combine(server.Folder, folder)), folder);

        string log = Path.Combine(server.Folder, "Log");
        ServerProcess.WaitFor(() => Directory.GetFiles(log).Any(file => File.ReadAllText(file).Contains("Current version has been expired")));

        var connection = server.Connect();
        Assert.True(connection.Ping());
        connection.Disconnect();

        var second = Process.Start(new ProcessStartInfo("dotnet", "DravaZo.dll /s")
        {
            WorkingDirectory = server.Folder,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        });
        string output = second.StandardOutput.ReadToEnd();
        second.WaitForExit();
        Assert.Contains("There is an existed instance running", output);
    }
}
