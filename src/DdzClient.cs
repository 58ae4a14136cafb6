/*
 * Runs a newline-delimited JSON client for a card-table session over one TCP connection. Connect
 * opens the socket, the constructor sends a hello request, and a background task then reads lines
 * and turns "table" and "error" messages into View, Chat, Revision and LastError. Each accepted
 * table message raises Updated, and the background task raises it once more when reading stops.
 * The public action methods each send one request through Send. Dispose cancels the loop and
 * closes the socket.
 */
using System.Net.Sockets;

namespace Norvetra;

public sealed class DdzClient : IDisposable
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    /// <summary>
    /// Assigned only in Connect, after the constructor has already sent hello, so Dispose must
    /// tolerate it being null.
    /// </summary>
    private CancellationTokenSource? cts;
    public DdzTableView? View { get; private set; }
    public string? LastError { get; private set; }
    public event Action? Updated;

    public bool Connected { get; private set; }
    public int Revision { get; private set; }
    public event Action<string>? ErrorRaised;
    public List<string> Chat { get; private set; } = new();

    private DdzClient(TcpClient client, string name)
    {
        this.client = client;
        // Hello is written before the receive loop starts; any early reply waits in the socket
        // until the loop reads it.
        stream = client.GetStream(); Connected = true; Send(new DdzRequest { Type = "hello", Name = name });
    }
    public static DdzClient Connect(string host, int port, string name)
    {
        var c = new TcpClient { NoDelay = true }; c.Connect(host, port);
        var client = new DdzClient(c, name); client.cts = new CancellationTokenSource();
        _ = Task.Run(() => client.ReceiveLoopAsync(client.cts.Token));
        return client;
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        var buffer = new byte[256 * 1024]; var pending = new System.Text.StringBuilder();
        var decoder = System.Text.Encoding.UTF8.GetDecoder();
        // Sized for the largest possible decode of a full buffer, so GetChars never overflows it.
        // The decoder carries a UTF-8 sequence split across reads into the next call.
        var chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var n = await stream.ReadAsync(buffer, token);
                if (n <= 0) break;
                var count = decoder.GetChars(buffer, 0, n, chars, 0);
                pending.Append(chars, 0, count);
                // Pulls out each complete line and leaves any partial tail in pending. For
                // example, "a\nb" handles "a" and keeps "b" for the next read.
                while (true)
                {
                    var current = pending.ToString();
                    var index = current.IndexOf('\n');
                    if (index < 0) break;
                    pending.Remove(0, index + 1);
                    var line = current[..index].Trim();
                    if (line.Length > 0) HandleLine(line);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Write("斗地主：连接中断", ex); }
        finally { Connected = false; Updated?.Invoke(); }
    }
    private void HandleLine(string line)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(line);
            var root = doc.RootElement;
            var type = root.TryGetProperty("t", out var t) ? t.GetString() : null;
            // Uses a fixed fallback message when the server omits "text".
            if (type == "error") { LastError = root.TryGetProperty("text", out var e) ? e.GetString() : "操作被拒绝"; ErrorRaised?.Invoke(LastError ?? ""); return; }
            if (type != "table") return;
            var view = root.TryGetProperty("view", out var pv) ? System.Text.Json.JsonSerializer.Deserialize<DdzTableView>(pv, Json) : null;
            // Only the assignment is conditional, so Revision still increments for a table message
            // without a usable view.
            if (view != null) View = view; Revision++;
            // Replaces the whole chat list; a malformed chat field is logged and the previous list
            // is kept.
            if (root.TryGetProperty("chat", out var chat)) { try { Chat = System.Text.Json.JsonSerializer.Deserialize<List<string>>(chat, Json) ?? new(); } catch (Exception ex) { AppLog.WriteIgnored(ex); } }
            // Raised on the background receive task, not the caller's thread.
            Updated?.Invoke();
        }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
    }
    private void Send(DdzRequest request)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                t = request.Type,
                name = request.Name,
                score = request.Score,
                cards = request.Cards,
                text = request.Text
            });
            // The trailing newline is the frame delimiter the receive side splits on.
            var bytes = System.Text.Encoding.UTF8.GetBytes(json + "\n");
            // Writes synchronously; failures are logged and never reach the caller.
            stream.Write(bytes, 0, bytes.Length);
        }
        catch (Exception ex) { AppLog.Write("斗地主：发送失败", ex); }
    }
    public void Bid(int score) => Send(new DdzRequest { Type = "bid", Score = score });
    public void Play(IEnumerable<DdzCard> cards) => Send(new DdzRequest { Type = "play", Cards = cards.Select(DdzCardDto.From).ToList() });
    public void Pass() => Send(new DdzRequest { Type = "pass" });
    public void Say(string text) => Send(new DdzRequest { Type = "chat", Text = text });
    public void AskAgain() => Send(new DdzRequest { Type = "again" });
    public void AskBots() => Send(new DdzRequest { Type = "bots" });
    public void Ready() => Send(new DdzRequest { Type = "ready" });
    public void Start() => Send(new DdzRequest { Type = "start" });
    /// <summary>
    /// Closing the stream also ends a read that is still pending, in addition to cancelling the
    /// token.
    /// </summary>
    public void Dispose()
    { try { cts?.Cancel(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
      try { stream.Close(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
      try { client.Close(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
      Connected = false;
    }
    /// <summary>
    /// Case-insensitive matching lets server field names map onto the view and chat types
    /// regardless of casing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
