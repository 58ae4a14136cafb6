/*
 * Implements the rules of a three-seat card game: bidding, dealing, classifying a set of cards
 * into a combination, deciding whether one combination beats another, and listing legal plays for
 * a hand. Deal shuffles and splits the deck and Bidding runs the auction over seats 0 to 2. During
 * play, Detect classifies cards, CanBeat compares the result with the combination on the table,
 * and FindPlays builds candidates from a hand and filters them through both. AutoPlay and the text
 * helpers sit on top of FindPlays and Detect.
 */
namespace Norvetra;

public static class DouDizhuRules
{
    /// <summary>
    /// Tracks one auction round over three seats taken in turn from the starting seat. Callers read
    /// Finished, then HighestSeat or AllPassed.
    /// </summary>
    public sealed class Bidding
    {
        public int HighestBid { get; private set; }
        /// <summary>
        /// Starts at -1 so that AllPassed can tell whether nobody has placed a bid.
        /// </summary>
        public int HighestSeat { get; private set; } = -1;
        public int CurrentSeat { get; private set; }
        /// <summary>
        /// Counts consecutive passes since the last accepted bid.
        /// </summary>
        public int PassCount { get; private set; }
        public bool Finished { get; private set; }
        public bool AllPassed { get; private set; }

        public Bidding(int firstSeat)
        {
            CurrentSeat = firstSeat;
        }

        /// <summary>
        /// A call from a seat whose turn it is not, or one made after the auction ends, is silently
        /// ignored. A score of 0 or less is a pass.
        /// </summary>
        public void Bid(int seat, int score)
        {
            if (Finished || seat != CurrentSeat)
                return;

            // Bids are capped at 3. A bid that does not raise the current highest bid counts as a
            // pass. For example, a bid of 1 after a bid of 2 is recorded as a pass.
            if (score > 3) score = 3;
            if (score <= HighestBid) score = 0;

            if (score == 0)
            {
                PassCount++;
            }
            else
            {
                HighestBid = score;
                HighestSeat = seat;
                PassCount = 0;
            }

            // The auction ends on a bid of 3, on three passes in a row, or on two passes after a
            // standing bid. Example: seat 0 bids 1, then seats 1 and 2 pass, so PassCount is 2
            // with HighestBid 1 and the auction ends with HighestSeat 0.
            if (HighestBid == 3 || PassCount >= 3 || (HighestBid > 0 && PassCount >= 2))
            {
                Finished = true;
                AllPassed = HighestSeat < 0;
            }
            else
            {
                // CurrentSeat only advances while the auction is open. After it finishes,
                // CurrentSeat stays on the seat that made the last call.
                CurrentSeat = (CurrentSeat + 1) % 3;
            }
        }
    }

    /// <summary>
    /// Builds 54 cards: 13 ranks (3 to 15) in four suits, plus one card of rank 16 and one of rank
    /// 17. Detect treats the pair of rank 16 and rank 17 as a Rocket.
    /// </summary>
    public static List<DdzCard> FullDeck()
    {
        List<DdzCard> deck = new(54);
        for (int rank = 3; rank <= 15; rank++)
        {
            for (int suit = 0; suit < 4; suit++)
                deck.Add(new DdzCard(suit, rank));
        }

        deck.Add(new DdzCard(4, 16));
        deck.Add(new DdzCard(5, 17));
        return deck;
    }

    /// <summary>
    /// Returns an Unknown combo (IsValid is false) for empty input, for more than 20 cards, or for
    /// cards repeated under DdzCard equality. The order of checks matters: Rocket and Bomb are
    /// tested before the general shapes, and planes before four-with-two.
    /// </summary>
    public static DdzCombo Detect(IReadOnlyList<DdzCard> cards)
    {
        int count = cards.Count;
        if (count == 0 || count > 20)
            return Unknown();
        if (cards.Distinct().Count() != count)
            return Unknown();

        var counts = new Dictionary<int, int>();
        foreach (DdzCard card in cards)
            counts[card.Rank] = counts.GetValueOrDefault(card.Rank) + 1;

        List<int> ranks = counts.Keys.OrderBy(rank => rank).ToList();
        List<int> countsList = ranks.Select(rank => counts[rank]).ToList();
        // kind is the largest number of cards sharing one rank, and singleKind means every card
        // has the same rank.
        int kind = countsList.Max();
        bool singleKind = ranks.Count == 1;

        if (count == 2 && counts.ContainsKey(16) && counts.ContainsKey(17))
            return new DdzCombo(DdzComboType.Rocket, 17, 2);

        if (count == 4 && singleKind && kind == 4)
            return new DdzCombo(DdzComboType.Bomb, ranks[0], 4);

        if (singleKind)
        {
            return kind switch
            {
                1 => new DdzCombo(DdzComboType.Single, ranks[0], 1),
                2 => new DdzCombo(DdzComboType.Pair, ranks[0], 2),
                3 => new DdzCombo(DdzComboType.Triple, ranks[0], 3),
                _ => Unknown()
            };
        }

        // Three of one rank with exactly one other card, or with a pair of one other rank.
        // Example: 7 7 7 9 gives TripleWithSingle with MainRank 7 and Length 4.
        if (count is 4 or 5 && kind == 3)
        {
            int tripleRank = ranks.First(rank => counts[rank] == 3);
            List<int> kickers = ranks.Where(rank => rank != tripleRank).ToList();
            if (count == 4 && kickers.Count == 1 && counts[kickers[0]] == 1)
                return new DdzCombo(DdzComboType.TripleWithSingle, tripleRank, 4);
            if (count == 5 && kickers.Count == 1 && counts[kickers[0]] == 2)
                return new DdzCombo(DdzComboType.TripleWithPair, tripleRank, 5);
            return Unknown();
        }

        // A run of at least five distinct consecutive ranks topping out at 14 or lower. MainRank
        // is the top rank and Length is the card count, so 3 to 7 gives MainRank 7 and Length 5.
        if (count >= 5 && kind == 1 && IsConsecutive(ranks) && ranks[^1] <= 14)
            return new DdzCombo(DdzComboType.Straight, ranks[^1], count);

        // For pair runs, Length is the number of ranks rather than the card count. For example, 3
        // 3 4 4 5 5 gives MainRank 5 and Length 3.
        if (count >= 6 && count % 2 == 0 && countsList.All(value => value == 2) && IsConsecutive(ranks) && ranks[^1] <= 14)
            return new DdzCombo(DdzComboType.PairStraight, ranks[^1], ranks.Count);

        DdzCombo plane = DetectPlane(counts, ranks, countsList, count);
        if (plane.IsValid)
            return plane;

        DdzCombo four = DetectFourWith(ranks, counts, count);
        if (four.IsValid)
            return four;

        return Unknown();
    }

    private static DdzCombo Unknown() => new(DdzComboType.Unknown, 0, 0);

    /// <summary>
    /// Finds a run of at least two consecutive ranks, each with three or more cards and rank 14 or
    /// lower, then checks whether the remaining cards fit a plain plane, one kicker card per
    /// triple, or one kicker pair per triple.
    /// </summary>
    private static DdzCombo DetectPlane(
        Dictionary<int, int> counts,
        List<int> ranks,
        List<int> countsList,
        int n)
    {
        List<int> triples = ranks.Where(rank => counts[rank] >= 3 && rank <= 14).OrderBy(rank => rank).ToList();
        if (triples.Count < 2)
            return Unknown();

        // Splits the sorted triple ranks into maximal consecutive runs. For example, ranks 3, 4,
        // 6, 7, 8 split into the runs [3,4] and [6,7,8].
        List<List<int>> runs = [];
        List<int> run = [triples[0]];
        for (int i = 1; i < triples.Count; i++)
        {
            if (triples[i] == triples[i - 1] + 1)
            {
                run.Add(triples[i]);
            }
            else
            {
                runs.Add(run);
                run = [triples[i]];
            }
        }
        runs.Add(run);

        foreach (List<int> item in runs.Where(item => item.Count >= 2))
        {
            // Tries the longest body first, then shorter ones made of the highest ranks of the
            // run. This lets the lowest triple of a run serve as kickers instead.
            for (int len = item.Count; len >= 2; len--)
            {
                List<int> body = item.Skip(item.Count - len).ToList();
                // bodyCards adds up every card of each body rank, so a rank held four times
                // contributes all four cards.
                int bodyCards = body.Sum(rank => counts[rank]);
                int remain = n - bodyCards;

                if (remain == 0 && countsList.All(value => value == 3) && ranks.Count == body.Count)
                    return new DdzCombo(DdzComboType.Plane, body[^1], len);

                // Example: 3 3 3 4 4 4 5 6 has body [3,4] with 6 cards and remain 2, which equals
                // len. The kickers 5 and 6 total 2 cards, so the result is PlaneWithSingles with
                // MainRank 4 and Length 2.
                if (remain == len)
                {
                    List<int> kickers = ranks.Where(rank => !body.Contains(rank)).ToList();
                    if (kickers.Sum(rank => counts[rank]) == len && kickers.All(rank => counts[rank] is 1 or 2) && body.Count == len)
                        return new DdzCombo(DdzComboType.PlaneWithSingles, body[^1], len);
                }

                if (remain == len * 2)
                {
                    List<int> kickers = ranks.Where(rank => !body.Contains(rank)).ToList();
                    if (kickers.Sum(rank => counts[rank]) == len * 2 && kickers.All(rank => counts[rank] == 2) && body.Count == len)
                        return new DdzCombo(DdzComboType.PlaneWithPairs, body[^1], len);
                }
            }
        }

        return Unknown();
    }

    /// <summary>
    /// Requires exactly one rank held four times. Six cards accept either two single kickers or one
    /// pair. Eight cards need two pairs of different ranks.
    /// </summary>
    private static DdzCombo DetectFourWith(List<int> ranks, Dictionary<int, int> counts, int n)
    {
        List<int> quads = ranks.Where(rank => counts[rank] == 4).ToList();
        if (quads.Count != 1)
            return Unknown();

        int quad = quads[0];
        List<int> others = ranks.Where(rank => rank != quad).ToList();
        int otherCount = others.Sum(rank => counts[rank]);

        if (n == 6 && otherCount == 2 && others.All(rank => counts[rank] is 1 or 2))
            return new DdzCombo(DdzComboType.FourWithTwo, quad, 6);

        if (n == 8 && otherCount == 4 && others.Count == 2 && others.All(rank => counts[rank] == 2))
            return new DdzCombo(DdzComboType.FourWithTwoPairs, quad, 8);

        return Unknown();
    }

    private static bool IsConsecutive(List<int> ranks)
    {
        for (int i = 1; i < ranks.Count; i++)
        {
            if (ranks[i] != ranks[i - 1] + 1)
                return false;
        }
        return true;
    }

    /// <summary>
    /// A missing or invalid current combo means the candidate is leading, so any valid candidate is
    /// allowed. A Rocket always wins. A Bomb beats everything except a Bomb or Rocket. Otherwise
    /// the type and Length must match and MainRank must be higher. Example: a straight from 4 to 8
    /// (rank 8, length 5) beats 3 to 7, but 4 to 9 does not because its length is 6.
    /// </summary>
    public static bool CanBeat(DdzCombo candidate, DdzCombo? current)
    {
        if (!candidate.IsValid) return false;
        if (current is not { IsValid: true }) return true;

        if (candidate.Type == DdzComboType.Rocket) return true;
        if (candidate.Type == DdzComboType.Bomb && current.Value.Type is not (DdzComboType.Bomb or DdzComboType.Rocket))
            return true;

        if (candidate.Type != current.Value.Type) return false;
        if (candidate.Length != current.Value.Length) return false;
        return candidate.MainRank > current.Value.MainRank;
    }

    /// <summary>
    /// Generates candidate plays from the hand by pattern, keeps the ones that Detect classifies
    /// validly and that beat current, drops duplicate card sets, and sorts the rest by card count,
    /// then by MainRank.
    /// </summary>
    public static List<List<DdzCard>> FindPlays(IReadOnlyList<DdzCard> hand, DdzCombo? current)
    {
        var all = new List<List<DdzCard>>();
        var byRank = hand.GroupBy(card => card.Rank).OrderBy(group => group.Key).ToList();

        // ToList takes a snapshot of the cards. Without it, AddStraights would hand in a list it
        // keeps growing, and every stored straight would change along with it.
        void add(IEnumerable<DdzCard> cards)
        {
            all.Add(cards.ToList());
        }

        foreach (var group in byRank)
        {
            var cards = group.OrderBy(card => card.Suit).ToList();
            // Each rank contributes a single, a pair, a triple, and a four using its lowest suits.
            // Multi-card shapes are left to the helpers.
            add(new[] { cards[0] });
            if (cards.Count >= 2) add(cards.Take(2));
            if (cards.Count >= 3) add(cards.Take(3));
            if (cards.Count == 4) add(cards);
        }

        AddTriplesWithKickers(byRank, add);
        AddStraights(byRank, add);
        AddPlanes(byRank, add);
        AddFourWith(byRank, add);

        var jokers = hand.Where(card => card.IsJoker).OrderBy(card => card.Suit).ToList();
        // The Rocket has to be added on its own because its two cards have different ranks and
        // never form a group together.
        if (jokers.Count == 2) add(jokers);

        List<List<DdzCard>> filtered = [];
        foreach (var play in all)
        {
            if (!CanBeat(Detect(play), current))
                continue;
            // SameCards compares card sets regardless of order, so the same set produced by two
            // helpers is kept only once.
            if (filtered.Any(existing => SameCards(existing, play)))
                continue;
            filtered.Add(play);
        }

        return filtered
            .OrderBy(play => play.Count)
            .ThenBy(play => Detect(play).MainRank)
            .ToList();
    }

    /// <summary>
    /// Adds one combination per rank with three or more cards: the triple with the single
    /// lowest-ranked card of any other rank, and the triple with the first two cards of the lowest
    /// other rank that has at least two.
    /// </summary>
    private static void AddTriplesWithKickers(
        List<IGrouping<int, DdzCard>> byRank,
        Action<IEnumerable<DdzCard>> add)
    {
        foreach (var triple in byRank.Where(group => group.Count() >= 3))
        {
            var body = triple.Take(3).ToList();
            var kicker = byRank
                .Where(group => group.Key != triple.Key)
                .SelectMany(group => group)
                .OrderBy(card => card.Rank).ThenBy(card => card.Suit)
                .Take(1)
                .ToList();
            if (kicker.Count == 1)
                add(body.Concat(kicker));

            var pair = byRank
                .Where(group => group.Key != triple.Key && group.Count() >= 2)
                .Select(group => group.Take(2))
                .Take(1)
                .ToList();
            if (pair.Count == 1)
                add(body.Concat(pair[0]));
        }
    }

    /// <summary>
    /// From every starting rank, extends the run while each next rank is present and emits every
    /// prefix that is long enough. For example, holding 3 through 8 yields 3 to 7 and 3 to 8 from
    /// start 3, plus 4 to 8 from start 4.
    /// </summary>
    private static void AddStraights(List<IGrouping<int, DdzCard>> byRank, Action<IEnumerable<DdzCard>> add)
    {
        var map = byRank.ToDictionary(group => group.Key, group => group.OrderBy(card => card.Suit).ToList());

        for (int start = 3; start <= 14; start++)
        {
            var cards = new List<DdzCard>();
            for (int rank = start; rank <= 14; rank++)
            {
                if (!map.TryGetValue(rank, out var group)) break;
                cards.Add(group[0]);
                if (cards.Count >= 5)
                    add(cards);
            }
        }

        // The same scan for pair runs. It stops at any rank with fewer than two cards and emits
        // every prefix of six or more cards, which is three pairs.
        for (int start = 3; start <= 14; start++)
        {
            var cards = new List<DdzCard>();
            for (int rank = start; rank <= 14; rank++)
            {
                if (!map.TryGetValue(rank, out var group) || group.Count < 2) break;
                cards.AddRange(group.Take(2));
                if (cards.Count >= 6)
                    add(cards);
            }
        }
    }

    /// <summary>
    /// For every run of two or more consecutive ranks that each hold three or more cards, emits the
    /// bare body, the body with as many lowest singles as triples, and the body with as many lowest
    /// pairs as triples. The singles may include two cards of one rank, and Detect accepts that.
    /// </summary>
    private static void AddPlanes(List<IGrouping<int, DdzCard>> byRank, Action<IEnumerable<DdzCard>> add)
    {
        var map = byRank.ToDictionary(group => group.Key, group => group.OrderBy(card => card.Suit).ToList());

        for (int start = 3; start <= 14; start++)
        {
            var runs = new List<List<DdzCard>>();
            for (int rank = start; rank <= 14; rank++)
            {
                if (!map.TryGetValue(rank, out var group) || group.Count < 3) break;
                runs.Add(group.Take(3).ToList());
                if (runs.Count < 2) continue;

                var bodyOnly = runs.SelectMany(items => items).ToList();
                add(bodyOnly);

                var usedRanks = new HashSet<int>(runs.SelectMany(items => items).Select(card => card.Rank));
                var singles = byRank
                    .Where(group => !usedRanks.Contains(group.Key))
                    .SelectMany(group => group)
                    .OrderBy(card => card.Rank).ThenBy(card => card.Suit)
                    .Take(runs.Count)
                    .ToList();
                if (singles.Count == runs.Count)
                    add(bodyOnly.Concat(singles));

                var pairs = byRank
                    .Where(group => !usedRanks.Contains(group.Key) && group.Count() >= 2)
                    .Select(group => group.Take(2))
                    .Take(runs.Count)
                    .ToList();
                if (pairs.Count == runs.Count)
                    add(bodyOnly.Concat(pairs.SelectMany(items => items)));
            }
        }
    }

    /// <summary>
    /// Each four is offered with the two lowest cards from other ranks, and separately with the two
    /// lowest other ranks that hold at least two cards each.
    /// </summary>
    private static void AddFourWith(List<IGrouping<int, DdzCard>> byRank, Action<IEnumerable<DdzCard>> add)
    {
        foreach (var quad in byRank.Where(group => group.Count() == 4))
        {
            var kickers = byRank
                .Where(group => group.Key != quad.Key)
                .SelectMany(group => group)
                .OrderBy(card => card.Rank).ThenBy(card => card.Suit)
                .Take(2)
                .ToList();
            if (kickers.Count == 2) add(quad.Concat(kickers));

            var pairs = byRank
                .Where(group => group.Key != quad.Key && group.Count() >= 2)
                .Select(group => group.Take(2))
                .Take(2)
                .ToList();
            if (pairs.Count == 2)
                add(quad.Concat(pairs.SelectMany(items => items)));
        }
    }

    /// <summary>
    /// Sorts both lists by rank and then suit, so the order in which a helper built a play does not
    /// matter.
    /// </summary>
    private static bool SameCards(List<DdzCard> left, List<DdzCard> right)
    {
        return left.Count == right.Count &&
               left.OrderBy(card => card.Rank).ThenBy(card => card.Suit)
                   .SequenceEqual(right.OrderBy(card => card.Rank).ThenBy(card => card.Suit));
    }

    /// <summary>
    /// Shuffles the deck in place with a Fisher-Yates shuffle. It then deals the first 51 cards
    /// round-robin, 17 to each of three hands, and returns the last 3 cards as the bottom.
    /// </summary>
    public static (List<List<DdzCard>> Hands, List<DdzCard> Bottom) Deal(Random random)
    {
        var deck = FullDeck();
        for (int i = deck.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }

        var hands = new List<List<DdzCard>> { new(), new(), new() };
        for (int i = 0; i < 51; i++)
            hands[i % 3].Add(deck[i]);

        return (hands, deck.Skip(51).ToList());
    }

    /// <summary>
    /// An empty list means no legal play, which amounts to a pass. Otherwise the choice is random
    /// among the first three options, which are the smallest plays in FindPlays order.
    /// </summary>
    public static List<DdzCard> AutoPlay(IReadOnlyList<DdzCard> hand, DdzCombo? current, Random random)
    {
        var options = FindPlays(hand, current);
        if (options.Count == 0)
            return new List<DdzCard>();

        return options[random.Next(Math.Min(options.Count, 3))];
    }

    /// <summary>
    /// Maps each combo type to its display label. Unknown and any unlisted type fall back to the
    /// last label.
    /// </summary>
    public static string Describe(DdzCombo combo) => combo.Type switch
    {
        DdzComboType.Single => "单张",
        DdzComboType.Pair => "对子",
        DdzComboType.Triple => "三张",
        DdzComboType.TripleWithSingle => "三带一",
        DdzComboType.TripleWithPair => "三带二",
        DdzComboType.Straight => "顺子",
        DdzComboType.PairStraight => "连对",
        DdzComboType.Plane => "飞机",
        DdzComboType.PlaneWithSingles => "飞机带单",
        DdzComboType.PlaneWithPairs => "飞机带对",
        DdzComboType.FourWithTwo => "四带二",
        DdzComboType.FourWithTwoPairs => "四带两对",
        DdzComboType.Bomb => "炸弹",
        DdzComboType.Rocket => "王炸",
        _ => "不合法",
    };

    /// <summary>
    /// Sorts cards by rank and then suit and joins their labels with spaces. Trim removes the
    /// trailing space, and an empty input gives an empty string.
    /// </summary>
    public static string Format(IEnumerable<DdzCard> cards)
    {
        var builder = new System.Text.StringBuilder();
        foreach (DdzCard card in cards.OrderBy(card => card.Rank).ThenBy(card => card.Suit))
            builder.Append(card.Label()).Append(' ');
        return builder.ToString().Trim();
    }
}
