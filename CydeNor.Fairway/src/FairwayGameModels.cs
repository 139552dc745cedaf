/*
 * Surface, penalty-area and relief-option enumerations shared by the game's ball-position and
 * penalty-handling code.
 */
namespace CydeNor.Fairway;

public enum BallSurface
{
    Tee,
    Fairway,
    Rough,
    Sand,
    Trees,
    Green,
    Holed
}

public enum PenaltyAreaKind
{
    None,
    Yellow,
    Red
}

public enum PenaltyReliefChoice
{
    StrokeAndDistance,
    BackOnLine,
    Lateral,
    BackOnLineOutsideBunker
}
