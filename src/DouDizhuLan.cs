/*
 * Finds game rooms on the local network over UDP port 33770. The hosting side runs BroadcastAsync,
 * which sends a small JSON announcement (owner, game port, player count) every two seconds to the
 * limited broadcast address and to each active interface's IPv4 subnet broadcast until cancelled.
 * The joining side runs ScanAsync, which binds the discovery port, gathers announcements for a
 * fixed window, keeps one entry per sender address and port, and returns the rooms sorted by
 * owner. BroadcastInfo and the case-insensitive options let the lower-case keys sent by
 * BroadcastAsync map onto its properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norvetra;

/// <summary>
/// 局域网房间：UDP 广播房间信息，端口 33770。
/// 本文件只负责同网段广播和扫描。
/// </summary>
public sealed record DdzLanRoom(string Host, int Port, string Owner, int Players, string Address)
{
    public string Label => $"{Owner} 的房间 · {Players}/3 人 · {Address}";
}

public static class DdzLanDiscovery
{
    public const int DiscoveryPort = 33770;

    public static async Task BroadcastAsync(int gamePort, string owner, Func<int> playerCount, CancellationToken token)
    {
        using var udp = new UdpClient { EnableBroadcast = true };
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        while (!token.IsCancellationRequested)
        {
            try
            {
                // playerCount is called on every round, so each announcement carries the current
                // count.
                var message = JsonSerializer.Serialize(new { owner, port = gamePort, players = playerCount() });
                var bytes = Encoding.UTF8.GetBytes(message);
                // Targets are recomputed on every round, so interfaces that come up or go down are
                // picked up without restarting.
                foreach (var target in BroadcastTargets())
                {
                    // A send failure on one target is logged and skipped so that the remaining
                    // targets still receive the announcement.
                    try { await udp.SendAsync(bytes, target, token); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { AppLog.WriteIgnored(ex); }
                }
                // The cancellable delay throws OperationCanceledException on cancellation, which
                // the catch below turns into a normal return.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                AppLog.WriteIgnored(ex);
                await Task.Delay(TimeSpan.FromSeconds(3), token);
            }
        }
    }

    /// <summary>
    /// 广播目标：255.255.255.255，再加上每块已启用网卡 IPv4 子网的广播地址。
    /// </summary>
    private static List<IPEndPoint> BroadcastTargets()
    {
        // The limited broadcast address is always the first target, even if interface enumeration
        // fails.
        var targets = new List<IPEndPoint> { new(IPAddress.Broadcast, DiscoveryPort) };
        try
        {
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var info in network.GetIPProperties().UnicastAddresses)
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork && info.IPv4Mask is not null)
                    {
                        var h = info.Address.GetAddressBytes();
                        var m = info.IPv4Mask.GetAddressBytes();
                        if (h.Length != 4 || m.Length != 4) continue;
                        var b = new byte[4];
                        for (int i = 0; i < 4; i++) b[i] = (byte)(h[i] | ~m[i]);
                        targets.Add(new IPEndPoint(new IPAddress(b), DiscoveryPort));
                    }
            }
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        // If enumeration throws partway, the targets gathered so far are still returned.
        return targets;
    }
    public static async Task<List<DdzLanRoom>> ScanAsync(TimeSpan window, CancellationToken token)
    {
        var rooms = new Dictionary<string, DdzLanRoom>(StringComparer.Ordinal);
        using var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // The scanner binds the shared discovery port on all interfaces to receive the broadcasts;
        // ReuseAddress is set before binding.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        var deadline = DateTime.Now + window;
        // One receive stays pending across loop passes. The 200 ms delay races it, so the deadline
        // and the token are rechecked without dropping an in-flight receive.
        var pending = udp.ReceiveAsync(token).AsTask();
        while (DateTime.Now < deadline && !token.IsCancellationRequested)
        {
            var winner = await Task.WhenAny(pending, Task.Delay(TimeSpan.FromMilliseconds(200), token));
            if (token.IsCancellationRequested) break;
            if (winner == pending)
            {
                UdpReceiveResult result;
                try
                {
                    // A failed receive ends the scan early, and the rooms found so far are still
                    // returned.
                    result = await pending;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { AppLog.WriteIgnored(ex); break; }
                // Malformed JSON is logged and the datagram is skipped.
                BroadcastInfo? info = null;
                try { info = JsonSerializer.Deserialize<BroadcastInfo>(result.Buffer, Json); }
                catch (JsonException ex) { AppLog.WriteIgnored(ex); }
                if (info is not null && !string.IsNullOrWhiteSpace(info.Owner))
                {
                    var address = result.RemoteEndPoint.Address.ToString();
                    // The address:port key means repeat announcements overwrite the entry, keeping
                    // the latest player count. Host and Address both come from the sender's IP as
                    // seen here, not from the payload.
                    rooms[address + ":" + info.Port] = new(address, info.Port, info.Owner, info.Players, address);
                }
                // A new receive is started only after the previous one has been consumed.
                pending = udp.ReceiveAsync(token).AsTask();
            }
        }
        // The result is sorted ordinally by owner name, so the order is stable regardless of
        // arrival.
        return rooms.Values.OrderBy(room => room.Owner, StringComparer.Ordinal).ToList();
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private sealed class BroadcastInfo { public string Owner { get; set; } = ""; public int Port { get; set; } public int Players { get; set; } }
}
