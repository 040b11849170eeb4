using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// These tests share port 80 and static logger state, so parallel test runs are switched off for
/// the assembly.
/// </summary>
public class WpadTests
{
    static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "wpad-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Retries a refused connection up to 50 times, 100 ms apart (about 5 s), while the server
    /// starts; the 51st failure propagates. ReadToEnd relies on the server closing the connection.
    /// </summary>
    static string Get(string path)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", 80))
                {
                    NetworkStream stream = client.GetStream();
                    byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
                }
            }
            catch (SocketException) when (attempt < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    [Fact]
    public void Wrapper_serves_wpad_for_the_proxy_port_and_logs_to_its_folder()
    {
        string wmPath = NewFolder();
        string logFolder = NewFolder();

        // Only the constructor's side effects are checked: the log file, the script and the
        // listener.
        new WPADWrapper(8123, true, wmPath, logFolder);

        Assert.True(File.Exists(Path.Combine(logFolder, "wpad.log")));
        string script = File.ReadAllText(Path.Combine(wmPath, "wpad.dat"));
        Assert.Matches(@"^function FindProxyForURL\(url, host\) \{ return ""PROXY \d+\.\d+\.\d+\.\d+:8123; DIRECT""; \}$", script);

        string found = Get("/wpad.dat");
        Assert.StartsWith("HTTP/1.1 200 OK\r\n", found);
        Assert.Contains("Content-Type: application/x-ns-proxy-autoconfig\r\n", found);
        // The body must be exactly the script file, right after the blank line.
        Assert.EndsWith("\r\n\r\n" + script, found);
        Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Get("/other.dat"));
        Assert.Contains("GET /other.dat HTTP/1.1", File.ReadAllText(Path.Combine(logFolder, "wpad.log")));
    }

    [Fact]
    public void Sponsor_renews_by_five_seconds_until_stopped()
    {
        WPADSponsor sponsor = new WPADSponsor();
        Assert.Equal(TimeSpan.FromSeconds(5), sponsor.Renewal(null));
        // A static flag, so it is reset in finally to keep other tests unaffected.
        WPADSponsor.stopSponsoringWPAD = true;
        try
        {
            Assert.Equal(TimeSpan.Zero, sponsor.Renewal(null));
        }
        finally
        {
            WPADSponsor.stopSponsoringWPAD = false;
        }
    }

    [Fact]
    public void Log_writes_info_and_data_only_while_enabled_then_closes()
    {
        string folder = NewFolder();
        Log.InitializeLoggingPath(folder);
        Log.LogInfo(LogLevel.Info, "plain {0}", 1);
        Log.LogInfoID(LogLevel.Info, "ID7", "with id {0}", 2);
        // Ignored while enableLogData is false. Below, the length 5 cuts "shown!!" to "shown".
        Log.LogData2("s1", Encoding.ASCII.GetBytes("hidden"), 6, "off");
        Log.enableLogData = true;
        Log.LogData2("s2", Encoding.ASCII.GetBytes("shown!!"), 5, "on");
        Log.enableLogData = false;
        Log.UnInitializeLogging();

        string info = File.ReadAllText(Path.Combine(folder, "logs.txt"));
        Assert.Contains("\tplain 1", info);
        Assert.Contains("\tID7\twith id 2", info);
        Assert.Equal("\r\n\r\n***s2 on |shown\r\n", File.ReadAllText(Path.Combine(folder, "datalogs2.txt")));

        Log.LogInfo(LogLevel.Info, "after close");
        Assert.DoesNotContain("after close", File.ReadAllText(Path.Combine(folder, "logs.txt")));

        Log.InitializeLoggingPath(folder, "both.log", null);
        // Two threads writing 5000 lines each must leave exactly 10000 lines, none lost or merged.
        Thread other = new Thread(() => { for (int i = 0; i < 5000; i++) Log.LogInfoID(LogLevel.Info, "ID", "line {0}", i); });
        other.Start();
        for (int i = 0; i < 5000; i++)
            Log.LogInfo(LogLevel.Info, "line {0}", i);
        other.Join();
        Log.UnInitializeLogging();
        Assert.Equal(10000, File.ReadAllLines(Path.Combine(folder, "both.log")).Length);
    }
}
