/*
 * Data shapes for a three-seat card game. The server sends DdzTableView and DdzSeatView, the
 * client sends DdzRequest, and cards travel as a pair of ints that convert to and from DdzCard.
 * CurrentCombo works out which combination the seat to move must beat by looking back over the
 * previous seats' last actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvetra;

public sealed class DdzSeatView
{
    public string Name { get; set; } = "";
    public bool Online { get; set; } = true;
    public int CardCount { get; set; }
    public bool IsLandlord { get; set; }
    public bool Ready { get; set; }
    public List<DdzCardDto> LastPlay { get; set; } = new();
    public string LastAction { get; set; } = "";
    /// <summary>
    /// Unlike LastPlay, Hand has no initializer and stays null unless it is set.
    /// </summary>
    public List<DdzCardDto> Hand { get; set; }
}

public struct DdzCardDto
{
    public DdzCardDto(int suit, int rank) { Suit = suit; Rank = rank; }
    public int Suit { get; set; }
    public int Rank { get; set; }

    public DdzCard ToCard() => new DdzCard(Suit, Rank);
    public static DdzCardDto From(DdzCard card) => new DdzCardDto(card.Suit, card.Rank);
}

public sealed class DdzTableView
{
    public int YourSeat { get; set; }
    public List<DdzSeatView> Seats { get; set; } = new();
    public int CurrentSeat { get; set; }
    public DdzPhase Phase { get; set; }
    public int HighestBid { get; set; }
    public int LandlordScore { get; set; }
    public string Winner { get; set; }
    public string TurnHint { get; set; }
    public int TurnId { get; set; }
    public int TurnRemainingMs { get; set; }
    /// <summary>
    /// These seat fields default to -1, which lies outside the seat indexes 0–2 that CurrentCombo
    /// computes.
    /// </summary>
    public int LandlordSeat { get; set; } = -1;
    public int HostSeat { get; set; } = -1;
    public int WinnerSeat { get; set; } = -1;
    public List<DdzCardDto> Bottom { get; set; } = new();
    public string Message { get; set; } = "";

    public DdzCombo? CurrentCombo()
    {
        // Looks back at most two seats. With CurrentSeat 0, k=1 gives (0-1+3)%3 = 2 and k=2 gives
        // seat 1.
        for (int k = 1; k <= 2; k++)
        {
            int seat = (CurrentSeat - k + 3) % 3;
            // Guards against a view whose Seats list holds fewer than three entries.
            if (seat >= Seats.Count) break;
            var last = Seats[seat];
            // "出牌" marks a seat that played cards; only a non-empty play is checked against the
            // rules.
            if (last.LastAction == "出牌" && last.LastPlay.Count > 0)
            {
                var combo = DouDizhuRules.Detect(last.LastPlay.Select(item => item.ToCard()).ToList());
                // A play that Detect rejects yields null rather than an invalid combo.
                return combo.IsValid ? combo : null;
            }
            // Only a "不出" pass lets the search continue to the seat before; any other action stops
            // it. If both earlier seats passed, the result is null.
            if (last.LastAction != "不出") break;
        }
        return null;
    }
}

public sealed class DdzRequest
{
    /// <summary>
    /// The request type goes over the wire under the short JSON name "t".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("t")]
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public int Score { get; set; }
    public List<DdzCardDto> Cards { get; set; } = new();
    public string Text { get; set; } = "";
}

// Server → client lines; DdzClient reads "t", "text", "view" and "chat" case-sensitively, hence the lower-case names.
public sealed record DdzServerPacket(string t, string text);
public sealed record DdzTablePacket(string t, DdzTableView view, List<string> chat);
