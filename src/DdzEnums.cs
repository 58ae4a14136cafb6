/*
 * Declares two enums: combo kinds numbered from Unknown (0) to Rocket (14), and match phases from
 * Waiting (0) to Finished (4).
 */
namespace Norvetra;

public enum DdzComboType
{
    Unknown = 0,
    Single = 1,
    Pair = 2,
    Triple = 3,
    TripleWithSingle = 4,
    TripleWithPair = 5,
    Straight = 6,
    PairStraight = 7,
    Plane = 8,
    PlaneWithSingles = 9,
    PlaneWithPairs = 10,
    FourWithTwo = 11,
    FourWithTwoPairs = 12,
    Bomb = 13,
    Rocket = 14
}

public enum DdzPhase
{
    Waiting = 0,
    Readying = 1,
    Bidding = 2,
    Playing = 3,
    Finished = 4
}
