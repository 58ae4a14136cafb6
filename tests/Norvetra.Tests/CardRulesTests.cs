/*
 * Checks the rule functions with no network: Deal's split of one deck, Detect's naming of combos,
 * and CanBeat and FindPlays answering a combo on the table.
 */
namespace Norvetra.Tests;

public class CardRulesTests
{
    /// <summary>
    /// Builds a card from rank and suit; in these tests ranks 16 and 17 carry suits 4 and 5 and
    /// form the rocket, and 15 is the rank a straight may not reach.
    /// </summary>
    private static DdzCard C(int rank, int suit = 0) => new(suit, rank);

    [Fact]
    public void DealGivesThreeHandsOfSeventeenAndThreeBottomCardsFromOneDeck()
    {
        var (hands, bottom) = DouDizhuRules.Deal(new Random(7));
        Assert.All(hands, hand => Assert.Equal(17, hand.Count));
        Assert.Equal(3, bottom.Count);
        var all = hands.SelectMany(h => h).Concat(bottom).ToList();
        // Fifty-four distinct cards, equal as a sorted list to FullDeck, means no card was lost or
        // dealt twice.
        Assert.Equal(54, all.Distinct().Count());
        Assert.Equal(DouDizhuRules.FullDeck().OrderBy(c => c.Rank).ThenBy(c => c.Suit), all.OrderBy(c => c.Rank).ThenBy(c => c.Suit));
    }

    [Fact]
    public void DetectNamesCombosAndRefusesBadOnes()
    {
        Assert.Equal(DdzComboType.Rocket, DouDizhuRules.Detect([C(16, 4), C(17, 5)]).Type);
        Assert.Equal(DdzComboType.Bomb, DouDizhuRules.Detect([C(9, 0), C(9, 1), C(9, 2), C(9, 3)]).Type);
        Assert.Equal(DdzComboType.Pair, DouDizhuRules.Detect([C(5, 0), C(5, 1)]).Type);
        var straight = DouDizhuRules.Detect([C(3), C(4), C(5), C(6), C(7)]);
        Assert.Equal(DdzComboType.Straight, straight.Type);
        Assert.Equal(5, straight.Length);
        // a straight may not run up to the 2, and one card twice is no pair
        Assert.False(DouDizhuRules.Detect([C(11), C(12), C(13), C(14), C(15)]).IsValid);
        // Same rank and same suit is one card listed twice, so Detect refuses it as a pair.
        Assert.False(DouDizhuRules.Detect([C(5, 0), C(5, 0)]).IsValid);
    }

    [Fact]
    public void CanBeatAndFindPlaysAnswerThePlayOnTheTable()
    {
        var pairOfFives = DouDizhuRules.Detect([C(5, 0), C(5, 1)]);
        Assert.True(DouDizhuRules.CanBeat(DouDizhuRules.Detect([C(6, 0), C(6, 1)]), pairOfFives));
        Assert.False(DouDizhuRules.CanBeat(DouDizhuRules.Detect([C(4, 0), C(4, 1)]), pairOfFives));
        // A single cannot answer a pair, whatever its rank.
        Assert.False(DouDizhuRules.CanBeat(DouDizhuRules.Detect([C(14)]), pairOfFives));
        // A bomb of rank 3 still beats the pair of fives.
        Assert.True(DouDizhuRules.CanBeat(DouDizhuRules.Detect([C(3, 0), C(3, 1), C(3, 2), C(3, 3)]), pairOfFives));
        // Null stands for an empty table, where any valid combo may lead.
        Assert.True(DouDizhuRules.CanBeat(DouDizhuRules.Detect([C(3)]), null));

        // Only the eights beat the fives: the fours rank lower and the lone 12 is no pair.
        List<DdzCard> hand = [C(4, 0), C(4, 1), C(8, 0), C(8, 2), C(12)];
        var plays = DouDizhuRules.FindPlays(hand, pairOfFives);
        Assert.NotEmpty(plays);
        Assert.All(plays, play => Assert.True(DouDizhuRules.CanBeat(DouDizhuRules.Detect(play), pairOfFives)));
        Assert.Contains(plays, play => play.All(card => card.Rank == 8));
        // Nothing in this hand beats the rocket, so no play is found.
        Assert.Empty(DouDizhuRules.FindPlays([C(3), C(4)], DouDizhuRules.Detect([C(16, 4), C(17, 5)])));
    }
}
