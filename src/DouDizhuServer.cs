/*
 * Hosts a three-seat Dou Dizhu table over TCP. An accept loop registers each connection, and a
 * reader per connection splits newline-delimited JSON requests and handles them under a single
 * lock. Every state change sends each seated, online player a table view built for their seat. All
 * table state is guarded by gate, and methods whose names end in Locked expect the caller to hold
 * it. After each request, disconnect or automatic move, KickAutoRunners schedules a delayed task
 * that bids or plays for bots, for disconnected players, and for humans whose turn timer has run
 * out. Start opens the listener, and Dispose cancels the loops and closes every socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norvetra;

/// <summary>斗地主主机：3 个座位，房主可补电脑玩家，全员准备后由房主开局。</summary>
public sealed class DouDizhuServer : IDisposable
{
    public const int DefaultPort = 33771;
    /// <summary>
    /// Case-insensitive property matching lets incoming request JSON bind to DdzRequest regardless
    /// of how clients capitalise field names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed class Player
    {
        /// <summary>
        /// -1 means the connection has not sent "hello" yet and holds no seat; seated players use 0
        /// to 2.
        /// </summary>
        public int Seat { get; set; } = -1;
        public string Name { get; set; } = "";
        public TcpClient? Client { get; set; }
        public NetworkStream? Stream { get; set; }
        public bool IsBot { get; }
        public bool Ready { get; set; }
        /// <summary>
        /// Volatile because the reader's finally block and a failed broadcast both clear it, while
        /// turn runners read it to decide whether to act for this seat.
        /// </summary>
        public volatile bool Online = true;
        /// <summary>
        /// A null client is what marks a bot: it has no stream, so broadcasts and error replies
        /// skip it.
        /// </summary>
        public Player(TcpClient? client) { Client = client; Stream = client?.GetStream(); IsBot = client == null; }
    }

    private readonly Random random = new();
    private readonly object gate = new();
    private readonly List<Player> players = new();
    private readonly List<string> chat = new();
    private TcpListener? listener;
    private CancellationTokenSource? cts;
    private Task? acceptTask;

    // 桌面状态
    private DdzPhase phase = DdzPhase.Waiting;
    /// <summary>
    /// Seat whose turn it is; the turn timer and the seats that CurrentComboLocked looks back at
    /// both depend on it.
    /// </summary>
    private int currentSeat;
    private int landlordSeat = -1;
    private int highestBid;
    private int highestBidSeat = -1;
    /// <summary>
    /// Counts consecutive passes in the play phase; a play resets it, and two passes hand the lead
    /// back to the last player who played.
    /// </summary>
    private int passCount;
    private DouDizhuRules.Bidding? bidding;
    private List<List<DdzCard>>? hands;
    private List<DdzCard>? bottom;
    /// <summary>
    /// Per-seat record of the last move, indexed by seat 0 to 2. Combo detection and the view both
    /// read these three lists together.
    /// </summary>
    private readonly List<List<DdzCard>> lastPlays = new() { new(), new(), new() };
    private readonly List<DdzCombo?> lastCombos = new() { null, null, null };
    private readonly List<string> lastActions = new() { "", "", "" };       // 出牌 / 不出 / 叫分
    private string? message;
    private string? winner;
    private int winnerSeat = -1;
    private readonly List<Task> autoRunners = new();

    /// <summary>
    /// Keyed by seat and turn number, so repeated KickAutoRunners calls for the same turn schedule
    /// only one runner.
    /// </summary>
    private readonly HashSet<(int seat, int turn)> autoPending = new();
    /// <summary>
    /// Bumped on every new turn; a runner that wakes up and finds a different number knows its turn
    /// is already over.
    /// </summary>
    private int turnId;
    /// <summary>
    /// DateTime.MinValue means no turn timer is running.
    /// </summary>
    private DateTime turnDeadlineUtc = DateTime.MinValue;

    public int Port { get; }
    public int SeatCount { get { lock (gate) return players.Count(player => player.Seat >= 0); } }
    public bool Started { get; private set; }
    public int BotDelayMs { get; set; } = 900;
    public int BidTimeoutMs { get; set; } = 20000;      // 叫分 20 秒
    public int PlayTimeoutMs { get; set; } = 30000;     // 出牌 30 秒
    public event Action? TableChanged;

    /// <summary>Listens on every interface unless told otherwise, so LAN peers can join; the host itself joins over loopback (ConnectLocal).</summary>
    public DouDizhuServer(int port, IPAddress? address = null)
    {
        Port = port;
        listener = new TcpListener(address ?? IPAddress.Any, port);
        // Three empty hands exist from the start, so views built before the first deal can report
        // card counts of zero.
        hands = new() { new(), new(), new() };
    }

    public void Start()
    {
        if (Started) return;
        Started = true;
        cts = new CancellationTokenSource();
        // Start is a no-op on the second call because of the Started flag. The token created here
        // is the one every reader and runner is cancelled with.
        listener!.Start();
        AppLog.Write($"斗地主：主机已开房，监听 {Port}");
        acceptTask = Task.Run(() => AcceptLoopAsync(cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Cancelling the token ends the await with OperationCanceledException, which
                // breaks the loop. Any other failure is logged, then the loop pauses half a second
                // before accepting again.
                TcpClient client = await listener!.AcceptTcpClientAsync(token);
                client.NoDelay = true;
                AcceptClient(client);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { AppLog.Write("斗地主：接受连接失败", ex); await Task.Delay(500, token); }
        }
    }

    private void AcceptClient(TcpClient client)
    {
        Player player;
        lock (gate)
        {
            // The cap counts every entry in players, including bots and connections that have not
            // sent "hello", so unseated sockets also use up room.
            if (players.Count >= 8) { try { client.Close(); } catch (Exception knownException) { AppLog.WriteIgnored(knownException); }; return; }
            player = new Player(client);
            players.Add(player);
        }
        // Each connection gets its own reader task. The player stays unseated until its "hello"
        // line arrives.
        _ = Task.Run(() => ListenAsync(player, cts!.Token));
    }

    private Player? PlayerAtLocked(int seat)
    {
        foreach (Player player in players) if (player.Seat == seat) return player;
        return null;
    }

    private int FreeSeatLocked()
    {
        // Returns the lowest empty seat, or -1 when all three are taken.
        for (int seat = 0; seat < 3; seat++) if (PlayerAtLocked(seat) == null) return seat;
        return -1;
    }

    /// <summary>人没齐前提示留在大厅。</summary>
    private void UpdateLobbyMessageLocked()
    {
        if (phase == DdzPhase.Waiting && SeatCount < 3)
            message = $"已加入 {SeatCount}/3 人，等待其他玩家…";
    }

    /// <summary>有人入座/离开后调用：三人到齐进准备阶段，不足回等待（对局中不动）。</summary>
    private void AfterRosterChangeLocked()
    {
        if (SeatCount >= 3)
        {
            if (phase != DdzPhase.Waiting) return;
            phase = DdzPhase.Readying;
            // Bots start out ready, while humans must send "ready" themselves.
            foreach (Player m in players) m.Ready = m.IsBot;
            message = "人到齐了：先点「准备」，全员准备好后由房主点「开始」。";
            AppLog.Write("斗地主：三人到齐，进入准备阶段");
        }
        else if (phase == DdzPhase.Readying || phase == DdzPhase.Finished)
        {
            phase = DdzPhase.Waiting;
            foreach (Player m in players) m.Ready = false;
            UpdateLobbyMessageLocked();
        }
    }

    /// <summary>房主 = 在线真人中座位号最小者；没有则取最小占座。</summary>
    private int HostSeatLocked()
    {
        int host = -1;
        foreach (Player m in players)
            if (m.Seat >= 0 && !m.IsBot && m.Online && (host < 0 || m.Seat < host)) host = m.Seat;
        if (host >= 0) return host;
        foreach (Player m in players)
            if (m.Seat >= 0 && (host < 0 || m.Seat < host)) host = m.Seat;
        return host;
    }

    private bool AllReadyLocked()
    {
        for (int seat = 0; seat < 3; seat++)
        {
            Player? m = PlayerAtLocked(seat);
            if (m == null || !m.Ready) return false;
        }
        return true;
    }

    /// <summary>房主手动补电脑（推荐）；补满即进准备阶段，由房主点开始。</summary>
    public void AddBots(int count)
    {
        lock (gate)
        {
            // Never adds more than the empty seats allow. For example, with one seated player and
            // count 3, toAdd is 2.
            int toAdd = Math.Clamp(count, 0, 3 - SeatCount);
            for (int i = 0; i < toAdd; i++)
            {
                int seat = FreeSeatLocked();
                if (seat < 0) break;
                // Bots get a seat at once and count as ready. Each bot's turns are driven by the
                // runners started in KickAutoRunners.
                players.Add(new Player(null) { Seat = seat, Name = $"电脑{seat + 1}", Ready = true });
                AppLog.Write($"斗地主：座位 {seat} 补了一个电脑玩家");
            }
            AfterRosterChangeLocked();
            UpdateLobbyMessageLocked();
            PushViewsLocked();
        }
        KickAutoRunners();
    }

    private void StartRoundLocked()
    {
        (List<List<DdzCard>> newHands, List<DdzCard> newBottom) = DouDizhuRules.Deal(random);
        hands = newHands;
        bottom = newBottom;
        phase = DdzPhase.Bidding;
        currentSeat = 0;
        landlordSeat = -1;
        highestBid = 0;
        highestBidSeat = -1;
        passCount = 0;
        // Bidding starts at seat 0 every round, and currentSeat is set to match.
        bidding = new DouDizhuRules.Bidding(0);
        BeginTurnLocked();
        winner = null;
        winnerSeat = -1;
        for (int i = 0; i < 3; i++) { lastPlays[i].Clear(); lastCombos[i] = null; lastActions[i] = ""; }
        chat.Clear();
        message = "开始叫地主：1~3 分，不叫请点“不出”。";
        AppLog.Write("斗地主：新一局开始");
        // Callers already hold gate; PushViews takes it again, which the reentrant monitor allows.
        PushViews();
        KickAutoRunners();
    }

    private async Task ListenAsync(Player player, CancellationToken token)
    {
        NetworkStream? stream = player.Stream;
        if (stream == null) return;
        byte[] buffer = new byte[65536];
        StringBuilder pending = new();
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A read of zero bytes means the peer closed the connection, which ends the loop
                // and runs the cleanup below.
                int read = await stream.ReadAsync(buffer, token);
                if (read <= 0) break;
                // Bytes are buffered until a newline arrives. Each complete, non-blank line is one
                // JSON request, and a partial line waits for the next read.
                pending.Append(Encoding.UTF8.GetString(buffer, 0, read));
                while (true)
                {
                    string text = pending.ToString();
                    int index = text.IndexOf('\n');
                    if (index < 0) break;
                    pending.Remove(0, index + 1);
                    string line = text[..index].Trim();
                    if (line.Length > 0) HandleLine(player, line);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.WriteIgnored(ex); }
        finally
        {
            lock (gate)
            {
                player.Online = false;
                // During bidding or play, the seat is kept but marked offline, so automatic turns
                // can finish the hand for it. In any other phase the player is dropped and the
                // lobby or ready state is worked out again.
                if (phase is DdzPhase.Bidding or DdzPhase.Playing && player.Seat >= 0)
                {
                    message = $"「{player.Name}」掉线了，由美宝自动托管。";
                    AppLog.Write($"斗地主：座位 {player.Seat} 掉线，自动托管");
                }
                else
                {
                    players.Remove(player);
                    AfterRosterChangeLocked();
                    UpdateLobbyMessageLocked();
                }
                PushViewsLocked();
            }
            // Runs outside the lock; if the disconnected player was on turn, this starts a runner
            // with the short bot delay instead of waiting out the timer.
            KickAutoRunners();    // 轮到掉线者时交由托管出牌
        }
    }

    private void HandleLine(Player player, string line)
    {
        DdzRequest? request;
        // Lines that are not valid JSON are logged and dropped without a reply.
        try { request = JsonSerializer.Deserialize<DdzRequest>(line, Json); } catch (Exception knownException) { AppLog.WriteIgnored(knownException); return; }
        if (request == null) return;
        lock (gate)
        {
            switch (request.Type)
            {
                case "hello":
                    // A player who already holds a seat cannot send "hello" again to change name
                    // or seat.
                    if (player.Seat >= 0) break;
                    string name = string.IsNullOrWhiteSpace(request.Name) ? "玩家" : request.Name.Trim();
                    if (name.Length > 12) name = name[..12];
                    // 同名且原座位离线 = 掉线重连，接回原座位
                    Player? orphan = null;
                    foreach (Player candidate in players)
                        if (candidate != player && candidate.Seat >= 0 && !candidate.Online &&
                            string.Equals(candidate.Name, name, StringComparison.Ordinal)) { orphan = candidate; break; }
                    // The new connection takes the offline seat, and the old Player object is
                    // removed along with its sockets. The seat number does not change, so that
                    // seat's hand and last plays carry over.
                    if (orphan != null)
                    {
                        player.Seat = orphan.Seat;
                        player.Name = name;
                        players.Remove(orphan);
                        try { orphan.Stream?.Close(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
                        try { orphan.Client?.Close(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
                        message = $"「{name}」重新连接，回到座位 {player.Seat + 1}。";
                        AppLog.Write($"斗地主：座位 {player.Seat} 由「{name}」重新接管");
                    }
                    else
                    {
                        int seat = FreeSeatLocked();
                        if (seat < 0)
                        {
                            SendErrorLocked(player, "房间已满（3 人），请等有人离开后再试。");
                            // The error is written before the socket is closed; the short pause
                            // comes before the close.
                            System.Threading.Thread.Sleep(120);
                            try { player.Stream?.Close(); } catch (Exception knownException) { AppLog.WriteIgnored(knownException); }
                            try { player.Client?.Close(); } catch (Exception knownException) { AppLog.WriteIgnored(knownException); }
                            players.Remove(player);
                            break;
                        }
                        player.Seat = seat;
                        player.Name = name;
                        AppLog.Write($"斗地主：座位 {seat} 玩家「{name}」加入");
                    }
                    AfterRosterChangeLocked();
                    UpdateLobbyMessageLocked();
                    PushViewsLocked();
                    break;
                case "bid":
                    HandleBidLocked(player, request.Score);
                    break;
                case "play":
                    HandlePlayLocked(player, request.Cards);
                    break;
                case "pass":
                    HandlePassLocked(player);
                    break;
                case "chat":
                    // Chat lines of 1 to 40 characters are accepted; the log keeps the newest 30.
                    if (request.Text.Length <= 0 || request.Text.Length > 40) break;
                    chat.Add(player.Name + "：" + request.Text);
                    if (chat.Count > 30) chat.RemoveAt(0);
                    PushViewsLocked();
                    break;
                case "ready":
                    HandleReadyLocked(player);
                    break;
                case "start":
                    HandleStartLocked(player);
                    break;
                case "again":
                    HandleReadyLocked(player);   // 结算后复用「准备」进下一轮等待
                    break;
                case "bots":
                    // Requested by any seated or unseated connection; it fills every empty seat.
                    // AddBots takes gate again, which is fine because the monitor is reentrant.
                    AddBots(3 - SeatCount);   // 补满 3 人
                    break;
            }
        }
        // Every request ends here, even ignored ones. If a runner is already pending for the
        // current seat and turn, this adds nothing.
        KickAutoRunners();       // 轮到电脑 / 轮到掉线者 / 真人超时
    }

    /// <summary>准备 / 取消准备（准备阶段与结算阶段都用这一个）。</summary>
    private void HandleReadyLocked(Player player)
    {
        if (phase is not (DdzPhase.Readying or DdzPhase.Finished)) return;
        if (player.Seat < 0) return;
        // Toggles, so sending "ready" twice cancels readiness.
        player.Ready = !player.Ready;
        message = player.Ready ? $"「{player.Name}」已准备。" : $"「{player.Name}」取消了准备。";
        if (player.Ready && AllReadyLocked()) message += "都准备好了，等房主点「开始」。";
        PushViewsLocked();
    }

    /// <summary>房主开局（全员准备 + 人满）；未就绪则提示。</summary>
    private void HandleStartLocked(Player player)
    {
        if (phase is not (DdzPhase.Readying or DdzPhase.Finished)) return;
        if (SeatCount < 3)
        {
            SendErrorLocked(player, "人还没齐（需要 3 位），叫上朋友或补个电脑吧。");
            return;
        }
        if (player.Seat != HostSeatLocked())
        {
            SendErrorLocked(player, "只有房主可以开始，等房主点「开始」。");
            return;
        }
        if (!AllReadyLocked())
        {
            SendErrorLocked(player, "还有玩家没有点「准备」。");
            return;
        }
        // 先清掉离线残留（非电脑座位）
        foreach (Player dead in players.Where(item => item.Seat >= 0 && !item.Online && !item.IsBot).ToList())
            players.Remove(dead);
        if (SeatCount < 3)
        {
            AfterRosterChangeLocked();
            message = "有玩家离开了，还需要补满 3 人再开始。";
            PushViewsLocked();
            return;
        }
        StartRoundLocked();
    }

    private void HandleBidLocked(Player player, int score)
    {
        // Requests from anyone but the current seat, or outside bidding, are ignored without an
        // error reply.
        if (phase != DdzPhase.Bidding || bidding == null || player.Seat != currentSeat) return;
        bidding.Bid(player.Seat, score);                      // 0 = 不叫
        // Only a score above the current highest updates the highest bid fields. Any other score,
        // including 0, is labelled "不叫" for that seat.
        if (score > 0 && score > highestBid)
        {
            highestBid = score;
            highestBidSeat = player.Seat;
            lastActions[player.Seat] = $"{score} 分";
        }
        else lastActions[player.Seat] = "不叫";

        message = score > 0 ? $"「{player.Name}」叫 {score} 分。" : $"「{player.Name}」不叫。";

        // The outcome of the round (finished, all passed, winner and next seat) comes from the
        // bidding object; only its highest score is tracked separately here.
        if (bidding.Finished)
        {
            if (bidding.AllPassed)
            {
                message = "三家都不叫，重新发牌。";
                StartRoundLocked();
                return;
            }
            landlordSeat = bidding.HighestSeat;
            // The landlord takes the bottom cards before leading, and the landlord leads the first
            // play.
            hands![landlordSeat].AddRange(bottom!);            // 地主拿底牌
            phase = DdzPhase.Playing;
            currentSeat = landlordSeat;
            message = $"「{PlayerAtLocked(landlordSeat)?.Name ?? "（离线玩家）"}」成为地主（{bidding.HighestBid} 分），底牌 {DouDizhuRules.Format(bottom!)}。";
            lastActions[landlordSeat] = "地主";
        }
        else currentSeat = bidding.CurrentSeat;
        BeginTurnLocked();
        PushViewsLocked();
    }

    private void HandlePlayLocked(Player player, List<DdzCardDto> cards)
    {
        if (phase != DdzPhase.Playing || player.Seat != currentSeat || cards.Count == 0) return;
        List<DdzCard> played = cards.Select(card => card.ToCard()).ToList();
        List<DdzCard> hand = hands![player.Seat];
        // Cards are matched by count: playing two equal cards needs two copies in the hand.
        if (!ContainsAll(hand, played)) { SendErrorLocked(player, "打出的牌不在你的手牌里。"); return; }

        DdzCombo combo = DouDizhuRules.Detect(played);
        if (!combo.IsValid) { SendErrorLocked(player, "这手牌不合法：" + DouDizhuRules.Format(played)); return; }

        DdzCombo? current = CurrentComboLocked();
        // CurrentComboLocked returns null when the player is leading, and a null current combo is
        // passed straight to CanBeat.
        if (!DouDizhuRules.CanBeat(combo, current)) { SendErrorLocked(player, "压不过上一手牌，请重新选择。"); return; }

        foreach (DdzCard card in played) hand.Remove(card);
        lastPlays[player.Seat] = played;
        lastCombos[player.Seat] = combo;
        lastActions[player.Seat] = "出牌";
        message = $"{player.Name}：{DouDizhuRules.Format(played)}（{DouDizhuRules.Describe(combo)}）";
        passCount = 0;

        // The first hand to empty wins, so the turn does not pass on.
        if (hand.Count == 0) { FinishLocked(player.Seat); return; }
        currentSeat = (currentSeat + 1) % 3;
        BeginTurnLocked();
        PushViewsLocked();
    }

    private void HandlePassLocked(Player player)
    {
        if (phase != DdzPhase.Playing || player.Seat != currentSeat) return;
        // Leading players cannot pass, since no current combo is on the table.
        if (CurrentComboLocked() == null) { SendErrorLocked(player, "你是本轮先手，必须出牌。"); return; }
        lastPlays[player.Seat] = new List<DdzCard>();
        lastCombos[player.Seat] = null;
        lastActions[player.Seat] = "不出";
        message = $"{player.Name}：不出";
        passCount++;
        if (passCount >= 2)
        {
            int lead = -1;
            // Looks back for the seat that last played. For example, if seat 0 plays, seat 1
            // passes (count 1), then seat 2 passes (count 2), the search skips seat 1 and finds
            // seat 0. Seat 0 then leads, and CurrentComboLocked sees two passes and returns null,
            // so any valid combo is allowed.
            for (int step = 1; step <= 3; step++)
            {
                int seat = (currentSeat - step + 3) % 3;
                if (lastCombos[seat].HasValue && lastPlays[seat].Count > 0 && lastActions[seat] == "出牌") { lead = seat; break; }
            }
            if (lead >= 0)
            {
                currentSeat = lead;
                passCount = 0;
                message = "两家不出，「" + (PlayerAtLocked(lead)?.Name ?? "（离线玩家）") + "」重新出牌。";
            }
            else currentSeat = (currentSeat + 1) % 3;
        }
        else currentSeat = (currentSeat + 1) % 3;
        BeginTurnLocked();
        PushViewsLocked();
    }

    private void FinishLocked(int winnerSeat)
    {
        phase = DdzPhase.Finished;
        // Clearing the deadline makes the turn time in views read 0 once the hand is over.
        turnDeadlineUtc = DateTime.MinValue;
        this.winnerSeat = winnerSeat;
        bool landlordWon = winnerSeat == landlordSeat;
        winner = landlordWon ? "地主「" + (PlayerAtLocked(landlordSeat)?.Name ?? "（离线玩家）") + "」获胜" : "农民获胜";
        message = $"本局结束：{winner}（叫分 {highestBid} 分）。点「准备」，全员准备好后房主开下一局。";
        // Readiness is reset for the next hand in the same way as when the table first fills.
        foreach (Player m in players) m.Ready = m.IsBot;   // 只留电脑为 true（已准备）
        AppLog.Write("斗地主：本局结束，" + winner);
        PushViewsLocked();

        // 12 秒后把掉线残留的人清出桌面，下一局进入准备阶段
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(12)); } catch (Exception knownException) { AppLog.WriteIgnored(knownException); }
            lock (gate)
            {
                // Only acts if nobody has started a new hand during the delay.
                if (phase != DdzPhase.Finished) return;
                bool cleared = false;
                foreach (Player dead in players.Where(item => item.Seat >= 0 && !item.Online && !item.IsBot).ToList())
                {
                    players.Remove(dead);
                    cleared = true;
                }
                if (!cleared) return;   // 没人掉线，结算页保持不动
                AfterRosterChangeLocked();
                PushViewsLocked();
            }
        });
    }

    /// <summary>桌面上最近一手非 pass 的出牌；不出会传递"上一手"。</summary>
    private DdzCombo? CurrentComboLocked()
    {
        // Looks at most two seats back. A play is returned, a pass lets the search go one seat
        // further, and anything else ends it. For example, the landlord's first turn sees the "叫分"
        // or "不叫" labels, which end the search, so the lead is free.
        for (int step = 1; step <= 2; step++)
        {
            int seat = (currentSeat - step + 3) % 3;
            if (lastActions[seat] == "出牌" && lastPlays[seat].Count > 0 && lastCombos[seat].HasValue && lastCombos[seat]!.Value.IsValid)
                return lastCombos[seat];
            if (lastActions[seat] == "不出") continue;
            break;
        }
        return null;
    }

    private static bool ContainsAll(List<DdzCard> hand, List<DdzCard> played)
    {
        // Works on a copy, removing each matched card, so duplicate cards must each be found
        // separately.
        List<DdzCard> remaining = new(hand);
        foreach (DdzCard card in played)
        {
            int index = remaining.IndexOf(card);
            if (index < 0) return false;
            remaining.RemoveAt(index);
        }
        return true;
    }

    private void SendErrorLocked(Player player, string text)
    {
        if (player.Stream == null) return;
        try
        {
            string json = JsonSerializer.Serialize(new DdzServerPacket("error", text));
            byte[] data = Encoding.UTF8.GetBytes(json + "\n");
            // Writes synchronously under the lock, framed with a trailing newline like the table
            // packets.
            player.Stream.Write(data, 0, data.Length);
        }
        catch (Exception knownException) { AppLog.WriteIgnored(knownException); }
    }

    private void PushViews() { lock (gate) PushViewsLocked(); }

    private void PushViewsLocked()
    {
        foreach (Player player in players)
        {
            // Skips bots, disconnected players and connections that have not taken a seat.
            if (player.Seat < 0 || !player.Online || player.Stream == null) continue;
            try
            {
                DdzTableView view = BuildViewLocked(player.Seat);
                string json = JsonSerializer.Serialize(new DdzTablePacket("table", view, chat));
                byte[] data = Encoding.UTF8.GetBytes(json + "\n");
                player.Stream.Write(data, 0, data.Length);
            }
            catch (Exception ex) { player.Online = false; AppLog.WriteIgnored(ex); }
        }
        // Fired after every broadcast while gate is still held.
        TableChanged?.Invoke();
    }

    private DdzTableView BuildViewLocked(int viewer)
    {
        List<DdzSeatView> seats = new();
        for (int seat = 0; seat < 3; seat++)
        {
            Player? player = PlayerAtLocked(seat);
            seats.Add(new DdzSeatView
            {
                Name = player?.Name ?? $"玩家{seat + 1}（待加入）",
                CardCount = hands![seat].Count,
                Online = player?.Online ?? false,
                IsLandlord = seat == landlordSeat,
                Ready = player?.Ready ?? false,
                // 只发自己的手牌，结算时亮出全部手牌；等待阶段不发
                Hand = ((seat == viewer || phase == DdzPhase.Finished) && phase != DdzPhase.Waiting)
                    ? hands![seat].Select(DdzCardDto.From).ToList() : null,
                LastPlay = lastPlays[seat].Select(DdzCardDto.From).ToList(),
                LastAction = lastActions[seat]
            });
        }
        return new DdzTableView
        {
            YourSeat = viewer,
            CurrentSeat = currentSeat,
            Phase = phase,
            LandlordSeat = landlordSeat,
            HostSeat = HostSeatLocked(),
            WinnerSeat = winnerSeat,
            HighestBid = highestBid,
            LandlordScore = highestBid,
            Bottom = phase is DdzPhase.Playing or DdzPhase.Finished
                ? bottom!.Select(DdzCardDto.From).ToList() : new List<DdzCardDto>(),
            Message = message,
            Winner = winner,
            TurnId = turnId,
            TurnRemainingMs = phase is DdzPhase.Bidding or DdzPhase.Playing ? TurnRemainingMsLocked() : 0,
            TurnHint = currentSeat != viewer ? null
                : (phase == DdzPhase.Bidding ? "轮到你叫分" : phase == DdzPhase.Playing ? "轮到你出牌" : null),
            Seats = seats
        };
    }

    private void BeginTurnLocked()
    {
        turnId++;
        // Bidding turns and play turns use separate timeouts; the phase must already be set when
        // this is called.
        turnDeadlineUtc = DateTime.UtcNow.AddMilliseconds(phase == DdzPhase.Bidding ? BidTimeoutMs : PlayTimeoutMs);
    }

    private int TurnRemainingMsLocked() =>
        turnDeadlineUtc == DateTime.MinValue ? 0 : (int)Math.Max(0, (turnDeadlineUtc - DateTime.UtcNow).TotalMilliseconds);

    private void KickAutoRunners()
    {
        int delay, seat, waitTurn;
        bool autoPlayer;
        lock (gate)
        {
            if (phase != DdzPhase.Bidding && phase != DdzPhase.Playing) return;
            Player? actor = PlayerAtLocked(currentSeat);
            if (actor == null) return;
            // A seat is played automatically if it is a bot or offline. For an online human, the
            // runner waits out the remaining turn time (at least 500 ms) and then plays on their
            // behalf.
            autoPlayer = actor.IsBot || !actor.Online;
            seat = currentSeat;
            waitTurn = turnId;
            if (!autoPending.Add((seat, waitTurn))) return;      // 同一回合只起一个 runner
            // For example, with a 30000 ms play timeout just started, a human's runner sleeps
            // about 30000 ms, while a bot's sleeps BotDelayMs.
            delay = autoPlayer ? BotDelayMs : Math.Max(500, TurnRemainingMsLocked());
        }
        var token = cts?.Token ?? CancellationToken.None;
        autoRunners.Add(Task.Run(async () =>
        {
            try { await Task.Delay(delay, token); }
            catch (OperationCanceledException) { lock (gate) autoPending.Remove((seat, waitTurn)); return; }
            lock (gate)
            {
                autoPending.Remove((seat, waitTurn));
                // 只有「还是同一个轮到的人、同一个回合」才行动：
                // 电脑和掉线者按延时托管，真人超时后自动代打
                Player? current = PlayerAtLocked(seat);
                if (currentSeat == seat && turnId == waitTurn &&
                    (phase == DdzPhase.Bidding || phase == DdzPhase.Playing) &&
                    current != null && (current.IsBot || !current.Online) == autoPlayer)
                {
                    if (phase == DdzPhase.Bidding)
                    {
                        // Only bots bid, with a 40% chance of 1 point when nobody has bid yet;
                        // offline humans always pass the bid.
                        int score = current.IsBot && highestBid == 0 && random.Next(100) < 40 ? 1 : 0;
                        HandleBidLocked(current, score);
                    }
                    else
                    {
                        List<DdzCard> move = DouDizhuRules.AutoPlay(hands![seat],
                            CurrentComboLocked(), random);
                        // AutoPlay returning no cards is treated as a pass.
                        if (move.Count == 0) HandlePassLocked(current);
                        else HandlePlayLocked(current, move.Select(DdzCardDto.From).ToList());
                    }
                }
            }
            // Called after releasing the lock, so a chain of bot turns keeps going one delayed
            // runner at a time.
            KickAutoRunners();       // 轮到的依然是自动玩家则继续行动
        }));
    }

    public void Dispose()
    {
        // the snapshot comes first: a cancelled reader removes its player from the list when no hand is running
        List<Player> snapshot;
        // Taken before cancelling, because cancelled readers then remove themselves from players.
        lock (gate) snapshot = players.ToList();
        try { cts?.Cancel(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
        try { listener?.Stop(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
        foreach (Player player in snapshot)
        {
            try { player.Stream?.Close(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
            try { player.Client?.Close(); } catch (Exception ex) { AppLog.WriteIgnored(ex); }
        }
        lock (gate) players.Clear();
    }

    /// <summary>主机自己接入自己的 loopback。</summary>
    public DdzClient ConnectLocal(string name) => DdzClient.Connect(IPAddress.Loopback.ToString(), Port, name);

    internal void FinishForTest(int seat)
    {
        lock (gate)
        {
            if (phase != DdzPhase.Playing) return;
            FinishLocked(seat);
        }
        AppLog.Write($"斗地主：自检强制结算，赢家座位 {seat}");
    }
}
