/*
 * Represents Dou Dizhu cards as suit and rank pairs with display labels, plus a combo result whose
 * default type marks it invalid.
 */
namespace Norvetra;

/// <summary>
/// 一张牌: Suit 0=黑桃 1=红心 2=梅花 3=方块;
/// Rank 3-10 为本字, 11-14=J/Q/K/A, 15=2, 16=小王, 17=大王。
/// </summary>
public readonly record struct DdzCard(int Suit, int Rank)
{
    public static string RankLabel(int rank) => rank switch
    {
        11 => "J",
        12 => "Q",
        13 => "K",
        14 => "A",
        15 => "2",
        16 => "小",
        17 => "大",
        _ => rank.ToString()
    };

    public string Label()
    {
        if (Rank == 16) return "小王";
        if (Rank == 17) return "大王";
        // Jokers return earlier since they carry no suit symbol; otherwise Suit 1 with Rank 14
        // gives "♥A", and a suit outside 0–3 throws.
        return "♠♥♣♦"[Suit] + RankLabel(Rank);
    }
    public bool IsJoker => Rank >= 16;

    public override string ToString() => Label();
}

/// <summary>牌型识别结果; Type 为默认值表示无效。</summary>
public readonly struct DdzCombo
{
    public DdzCombo(DdzComboType type, int mainRank, int length)
    {
        Type = type;
        MainRank = mainRank;
        Length = length;
    }

    public DdzComboType Type { get; }
    public int MainRank { get; }
    public int Length { get; }

    /// <summary>
    /// A default-constructed DdzCombo is therefore invalid.
    /// </summary>
    public bool IsValid => Type != default(DdzComboType);
}
