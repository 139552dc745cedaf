/*
 * Declares immutable records that carry a club's distances, a planned shot, the conditions it is
 * played in, a predicted range and a played shot's outcome, each compared by value.
 */
namespace CydeNor.Fairway;

public sealed record GolfClub(string Name, int CarryYards, int RollYards, double BaseError);

public sealed record ShotPlan(GolfClub Club, int AimDegrees, int PowerPercent);

public sealed record ShotConditions(
    int DistanceToTarget,
    BallSurface Surface,
    int CrosswindMph,
    int HeadwindMph,
    int ElevationFeet);

/// <summary>
/// Carry is held as a range from MinimumCarry to MaximumCarry, while roll and lateral spread are
/// single figures.
/// </summary>
public sealed record ShotPreview(
    int MinimumCarry,
    int MaximumCarry,
    int ExpectedRoll,
    int LateralSpread,
    string Risk);

public sealed record ShotResult(
    int CarryYards,
    int RollYards,
    int TotalYards,
    int ForwardYards,
    int LateralYards,
    int DistanceToTarget,
    string Finish,
    string Summary,
    int Seed);
