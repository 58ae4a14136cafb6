using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Norvetra.Tests;

/// <summary>
/// Room discovery broadcasts on every network the machine has, so the test runs only inside a
/// network namespace of its own (loopback and one veth pair, 10.99.0.0/24): it starts itself again
/// there with unshare, as root.
/// </summary>
public class LanDiscoveryTests
{
    private const string OwnNamespace = "NORVETRA_TEST_OWN_NETNS";

    [Fact]
    public async Task ScanFindsARoomBroadcastOnThisMachine()
    {
        if (Environment.GetEnvironmentVariable(OwnNamespace) != "1")
        {
            RunAgainInOwnNetworkNamespace();
            return;
        }
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var scan = DdzLanDiscovery.ScanAsync(TimeSpan.FromSeconds(3), cts.Token);
        // Another program's datagram on the discovery port is skipped, and the scan goes on.
        using (var stray = new UdpClient())
            stray.Send("hello"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, DdzLanDiscovery.DiscoveryPort));
        _ = DdzLanDiscovery.BroadcastAsync(port, "甲的主机", () => 2, cts.Token);
        var rooms = await scan;
        cts.Cancel();
        var room = Assert.Single(rooms.Where(r => r.Port == port).DistinctBy(r => r.Owner));
        Assert.Equal("甲的主机", room.Owner);
        Assert.Equal(2, room.Players);
    }

    private static void RunAgainInOwnNetworkNamespace()
    {
        var setup = "ip link set lo up && ip link add v0 type veth peer name v1 && ip addr add 10.99.0.1/24 brd + dev v0"
                    + " && ip link set v0 up && ip link set v1 up && ip route add default dev v0"
                    + " && exec dotnet test \"$0\" --filter FullyQualifiedName~LanDiscoveryTests";
        var start = new ProcessStartInfo("unshare", ["-n", "sh", "-c", setup, typeof(LanDiscoveryTests).Assembly.Location])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment[OwnNamespace] = "1";
        using var run = Process.Start(start)!;
        var output = run.StandardOutput.ReadToEndAsync();
        var errors = run.StandardError.ReadToEndAsync();
        Assert.True(run.WaitForExit(TimeSpan.FromSeconds(90)), "the run in its own network namespace did not end");
        Assert.True(run.ExitCode == 0, output.Result + errors.Result);
    }
}
