/*
 * Drives a real three-seat game server over loopback TCP with real clients and checks the shared
 * table state each client sees. Room.Open starts the server, seats the host through ConnectLocal
 * and two guests over the network, and waits until all three views exist. Each test then acts
 * through client calls and polls the views with Wait, because updates arrive from the server
 * asynchronously. Room's Dispose closes the clients before the server.
 */
using System.Net;
using System.Net.Sockets;

namespace Norvetra.Tests;

/// <summary>The LAN card game over loopback: the host's server and three clients.</summary>
public class CardGameTests
{
    [Fact]
    public void ThreePlayersBidAndPlayARoundToTheEnd()
    {
        // Seats follow the order of joining, so seat 0 is the host, and only the client in the
        // host seat is asked to Start.
        using var room = Room.Open();
        var clients = room.Players;
        foreach (var player in clients) player.Ready();
        // Start is sent only after every seat shows ready in every client's view.
        Assert.True(Wait(() => clients.All(c => c.View!.Seats.All(s => s.Ready))));
        clients.Single(c => c.View!.YourSeat == c.View.HostSeat).Start();
        // Seventeen cards each is the deal before the three bottom cards go to the landlord.
        Assert.True(Wait(() => clients.All(c => c.View!.Phase == DdzPhase.Bidding && c.View.Seats[c.View.YourSeat].Hand.Count == 17)));

        // seat 0 bids 1, seat 1 passes, seat 2 raises to 2, then both others pass: seat 2 is landlord at 2.
        // Each seat then plays the rules' own choice (or passes) once per turn until someone runs out.
        var acted = new Dictionary<DdzClient, int>();
        // A fixed seed keeps the client-side choice among AutoPlay's candidates repeatable between
        // runs.
        var random = new Random(3);
        Assert.True(Wait(() =>
        {
            foreach (var player in clients)
            {
                var view = player.View!;
                if (view.Phase == DdzPhase.Finished) return true;
                // Views update asynchronously, so a client may still see its own turn just after
                // acting; remembering the TurnId it acted on stops it sending a second bid or play
                // for the same turn.
                if (view.CurrentSeat != view.YourSeat || acted.GetValueOrDefault(player, -1) == view.TurnId) continue;
                acted[player] = view.TurnId;
                // Trace: seat 0 sees HighestBid 0 and bids 1, seat 1 passes with 0, seat 2 bids 2,
                // and on its next turn seat 0 sees HighestBid 2 and passes with 0.
                if (view.Phase == DdzPhase.Bidding) player.Bid(view.YourSeat switch { 0 => view.HighestBid == 0 ? 1 : 0, 2 => 2, _ => 0 });
                else
                {
                    // An empty move from AutoPlay means nothing in the hand beats CurrentCombo, so
                    // the seat passes.
                    var move = DouDizhuRules.AutoPlay(view.Seats[view.YourSeat].Hand.Select(c => c.ToCard()).ToList(), view.CurrentCombo(), random);
                    if (move.Count == 0) player.Pass(); else player.Play(move);
                }
            }
            // Returning false keeps Wait polling, for up to 30 seconds for the whole hand.
            return false;
        }, 30000));

        Assert.True(Wait(() => clients.All(c => c.View!.Phase == DdzPhase.Finished)));
        var end = clients[0].View!;
        Assert.Equal(2, end.LandlordSeat);
        Assert.Equal(2, end.HighestBid);
        Assert.Equal(3, end.Bottom.Count);
        Assert.Empty(end.Seats[end.WinnerSeat].Hand);
        // The index overload of Where picks every seat but the winner, and each must still hold
        // cards.
        Assert.All(end.Seats.Where((_, seat) => seat != end.WinnerSeat), s => Assert.NotEmpty(s.Hand));
        // Seat 2 was asserted as landlord above, so a landlord win must name that seat's player.
        Assert.Equal(end.WinnerSeat == end.LandlordSeat ? $"地主「{end.Seats[2].Name}」获胜" : "农民获胜", end.Winner);
    }

    [Fact]
    public void AFourthPlayerAndAPlayThatDoesNotBeatTheTableAreRefused()
    {
        using var room = Room.Open();
        // Three players already hold every seat, so this connection gets an error and never a
        // view.
        using (var fourth = DdzClient.Connect("127.0.0.1", room.Server.Port, "丁"))
        {
            Assert.True(Wait(() => fourth.LastError != null));
            Assert.Contains("房间已满", fourth.LastError);
            Assert.Null(fourth.View);
        }

        var clients = room.Players;
        foreach (var player in clients) player.Ready();
        Assert.True(Wait(() => clients.All(c => c.View!.Seats.All(s => s.Ready))));
        clients.Single(c => c.View!.YourSeat == c.View.HostSeat).Start();
        Assert.True(Wait(() => clients.All(c => c.View!.Phase == DdzPhase.Bidding)));
        // Looks up the client on turn afresh at every call, since the turn moves after each bid or
        // play.
        DdzClient Turn() => clients.Single(c => c.View!.YourSeat == c.View.CurrentSeat);
        // A bid of 3 ends bidding at once, which the wait for Playing below depends on.
        Turn().Bid(3);
        Assert.True(Wait(() => clients.All(c => c.View!.Phase == DdzPhase.Playing)));

        // the landlord leads its highest single; the next seat's lowest card can never beat it
        var landlord = Turn();
        // The landlord leads first, holding its 17 cards plus the bottom three.
        landlord.Play([Hand(landlord).MaxBy(c => c.Rank)]);
        int nextSeat = (landlord.View!.YourSeat + 1) % 3;
        var next = clients.Single(c => c.View!.YourSeat == nextSeat);
        Assert.True(Wait(() => next.View!.CurrentSeat == nextSeat));
        int turn = next.View!.TurnId;
        next.Play([Hand(next).MinBy(c => c.Rank)]);
        Assert.True(Wait(() => next.LastError != null));
        Assert.Contains("压不过", next.LastError);
        // The pause gives a turn change time to arrive if the server had accepted the play, before
        // the TurnId and hand are checked.
        Thread.Sleep(200);
        Assert.Equal(turn, next.View!.TurnId);
        // Still 17 cards, so the refused card never left the hand.
        Assert.Equal(17, Hand(next).Count);
    }

    [Fact]
    public void TheHostLeavingBetweenHandsClosesEveryGuestsConnection()
    {
        using var room = Room.Open();
        // Disposing the server while players are seated must drop every client, the host's local
        // one included.
        room.Server.Dispose();
        Assert.True(Wait(() => room.Players.All(c => !c.Connected)));
    }

    private static List<DdzCard> Hand(DdzClient client) => client.View!.Seats[client.View.YourSeat].Hand.Select(c => c.ToCard()).ToList();

    /// <summary>
    /// Polls every 10 ms until the deadline, then checks once more, so a condition that turns true
    /// at the very end still passes.
    /// </summary>
    private static bool Wait(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            Thread.Sleep(10);
        }
        return condition();
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port; the probe is stopped so the server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A loopback server with the host joined over ConnectLocal and two more players, all seated.</summary>
    private sealed class Room : IDisposable
    {
        public DouDizhuServer Server { get; }
        public List<DdzClient> Players { get; } = new();

        private Room(DouDizhuServer server) => Server = server;

        public static Room Open()
        {
            var room = new Room(new DouDizhuServer(FreePort(), IPAddress.Loopback));
            room.Server.Start();
            // one at a time, so the seats follow the order of joining: 甲 = seat 0 = host
            foreach (var name in new[] { "甲", "乙", "丙" })
            {
                // Only the first player joins in-process through ConnectLocal; the other two
                // connect over TCP to the server's port.
                var player = name == "甲" ? room.Server.ConnectLocal(name) : DdzClient.Connect("127.0.0.1", room.Server.Port, name);
                room.Players.Add(player);
                // Waiting for each player's view before the next join keeps the seat order fixed.
                Assert.True(Wait(() => player.View != null));
            }
            // All three views must reach Readying before a test sends Ready.
            Assert.True(Wait(() => room.Players.All(c => c.View!.Phase == DdzPhase.Readying)));
            return room;
        }

        public void Dispose()
        {
            foreach (var player in Players) player.Dispose();
            Server.Dispose();
        }
    }
}
