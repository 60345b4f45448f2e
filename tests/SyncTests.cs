/*
 * Tests that a joined client takes the host's settings over a real loopback connection. One test
 * runs the assembly containing Session as a child dotnet process in host mode, with its own config
 * directory and a free port, then joins it and checks which values the client reads before and
 * after quitting. The other test acts as a bare host: it sends a package with an unexpected format
 * version and checks that the client keeps its local settings.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SimpleFishingTrap;
using Xunit;

public class SyncTests : GameTest
{
    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port, which is read back and released for the
    /// caller to bind.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void JoinedClientUsesTheHostsSettingsUntilItLeaves()
    {
        string hostDir = Dir + "-host";
        Directory.CreateDirectory(Path.Combine(hostDir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(hostDir, "BepInEx", "config", "MiviTix.SimpleFishingTrap.cfg"),
            "[1 - Catching]\nTrap Capacity = 5\n[3 - Building]\nRecipe = Wood:4\n");
        int port = FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { typeof(Session).Assembly.Location, hostDir, "host", port.ToString() }) start.ArgumentList.Add(arg);
        using Process host = Process.Start(start);
        try
        {
            // Reads and drops the host's output until its command list appears, so the join starts
            // only after the host prints it.
            while (!host.StandardOutput.ReadLine().StartsWith("Commands:")) { }
            Start("join", port.ToString());
            WaitFor("[Info:SimpleFishingTrap] Using server settings for Simple Fishing Trap.");
            // Changing the local value while joined must not reach ConfigSync, which keeps
            // reporting the host's 5 until Quit, then the local 7.
            Plugin.MaxFish.Value = 7;
            Assert.Equal(5, ConfigSync.MaxFish);
            Assert.Contains("Simple Fishing Trap: Wood x4 at piece_workbench", Run("menu"));
            Session.Quit();
            Assert.Contains("[Info:SimpleFishingTrap] Left server; using local settings again.", Log);
            Assert.Equal(7, ConfigSync.MaxFish);
        }
        finally
        {
            // The host is told to quit through its standard input and given up to 10 seconds
            // before its directory is deleted.
            host.StandardInput.WriteLine("quit");
            host.WaitForExit(10000);
            Directory.Delete(hostDir, true);
        }
    }

    [Fact]
    public void PackageOfAnotherVersionIsIgnored()
    {
        var listener = new TcpListener(IPAddress.Loopback, FreePort());
        listener.Start();
        Start("join", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        var host = new ZRpc(listener.AcceptSocket());
        var package = new ZPackage();
        package.Write(2);
        package.Write(60f);
        // The first int is taken as the format version; 2 is not the expected 1, so the 60 after
        // it is ignored and SecondsPerFish keeps the local 180.
        host.Invoke("SimpleFishingTrap_SyncConfig", package);
        WaitFor("[Warning:SimpleFishingTrap] Server settings format v2, expected v1. Update the mod to match the server. Using local settings.");
        Assert.False(ConfigSync.HasServerConfig);
        Assert.Equal(180f, ConfigSync.SecondsPerFish);
        host.Dispose();
        listener.Stop();
    }
}
