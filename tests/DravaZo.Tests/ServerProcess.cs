extern alias ZalnoNix;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Xunit;
using ServerConnection = ZalnoNix::ZalnoNix.ServerConnection;

// One server at a time: the server is a single-instance process with one pipe name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The built server (`dotnet DravaZo.dll /s`) run as a process from a temporary copy of its output folder.
/// </summary>
sealed class ServerProcess : IDisposable
{
    private Process _process;

    public string Folder { get; }

    /// <summary>Extra environment variables for the server process.</summary>
    public System.Collections.Generic.Dictionary<string, string> Environment { get; } = new System.Collections.Generic.Dictionary<string, string>();

    public ServerProcess()
    {
        string testBin = AppContext.BaseDirectory.TrimEnd('/');
        // bin/<Configuration>/net10.0 beside the project, or bin/<project>/<configuration> under an artifacts folder
        string serverBin = Path.GetFileName(testBin) == "net10.0"
            ? Path.GetFullPath(Path.Combine(testBin, "../../../../../002_DravaZo/bin", Path.GetFileName(Path.GetDirectoryName(testBin)), "net10.0"))
            : Path.GetFullPath(Path.Combine(testBin, "../../DravaZo", Path.GetFileName(testBin)));
        Folder = Path.Combine(Path.GetTempPath(), "dravazo-" + Guid.NewGuid().ToString("N"));
        CopyFolder(serverBin, Folder);
        foreach (string data in new[] { "Config", "Db", "Queue", "Log", "Pickup", "Drop", "Bad" })
        {
            if (Directory.Exists(Path.Combine(Folder, data)))
                Directory.Delete(Path.Combine(Folder, data), true);
        }
        Directory.CreateDirectory(Path.Combine(Folder, "Config", "Inbound"));
    }

    /// <summary>
    /// Writes a receive connector list (InboundConfig objects) into the server's Config folder.
    /// </summary>
    public void WriteReceiveConnectors(params object[] connectors)
    {
        File.WriteAllText(Path.Combine(Folder, "Config", "Inbound", "ReceiveConnectors.json"), JsonConvert.SerializeObject(connectors, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
    }

    /// <summary>
    /// A receive connector on 127.0.0.1 and the given port, otherwise the defaults.
    /// </summary>
    public static object LocalConnector(int port, object limit = null)
    {
        return new
        {
            Id = Guid.NewGuid().ToString(),
            Name = "Test",
            IsEnabled = true,
            Banner = "220 <ServerName> DravaZo, Version: <Version> ready\r\n",
            Addresses = new[] { new { Address = "127.0.0.1", Port = port } },
            Limit = limit,
        };
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Start(string mode = "/s")
    {
        var info = new ProcessStartInfo("dotnet", "DravaZo.dll " + mode)
        {
            WorkingDirectory = Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (var variable in Environment)
            info.Environment[variable.Key] = variable.Value;
        _process = Process.Start(info);
        _process.OutputDataReceived += (s, e) => { };
        _process.ErrorDataReceived += (s, e) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                Connect().Disconnect();
                return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public ServerConnection Connect()
    {
        var connection = new ServerConnection();
        connection.Connect();
        return connection;
    }

    public void Stop()
    {
        if (_process != null && !_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
        _process = null;
    }

    /// <summary>
    /// Waits until the condition holds (the server works on its own threads).
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        Stop();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    private static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(source))
            CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
    }
}
