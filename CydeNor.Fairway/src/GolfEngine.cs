/*
 * Simulates single golf shots for a fixed eight-club bag. Preview and Play share ExpectedCarry and
 * EffectiveError, so the carry band that Preview reports comes from the same mean and error that
 * Play scatters around. Play seeds its own Random, so the same plan, conditions and seed repeat
 * the same result. Both entry points run Validate first, and each has an overload that builds
 * default conditions from TargetDistance and CrosswindMph.
 */
namespace CydeNor.Fairway;

public sealed class GolfEngine
{
    /// <summary>
    /// Bag order matters: the audit requires eight clubs with the putter last and carry falling
    /// down the full-swing clubs, and the scripted rounds pick clubs by index.
    /// </summary>
    public static IReadOnlyList<GolfClub> Clubs { get; } =
    [
        new("Driver", 185, 15, 0.065),
        new("3 wood", 165, 11, 0.055),
        new("5 iron", 145, 7, 0.044),
        new("7 iron", 125, 5, 0.038),
        new("9 iron", 100, 3, 0.033),
        new("Pitching wedge", 75, 2, 0.028),
        new("Sand wedge", 45, 1, 0.025),
        new("Putter", 18, 5, 0.018)
    ];

    public const int TargetDistance = 200;
    public const int CrosswindMph = 4;

    /// <summary>
    /// A name outside the switch gets generic text, and only the putter skips the carry and roll
    /// figures.
    /// </summary>
    public static string ClubDescription(GolfClub club)
    {
        var role = club.Name switch
        {
            "Driver" => "The longest club in this bag. It is mainly used from the tee when maximum distance matters, with more normal sideways variation than the shorter clubs.",
            "3 wood" => "A long-distance club used from the tee or a good fairway lie. It gives up some driver distance for somewhat better control.",
            "5 iron" => "A medium-long iron for long approach shots and controlled advances when a wood would travel too far.",
            "7 iron" => "A middle iron for moderate approach shots. It is shorter and normally easier to control than a 5 iron.",
            "9 iron" => "A short iron for approaches where height and control matter more than distance.",
            "Pitching wedge" => "A high, short approach club for getting onto the green with little roll.",
            "Sand wedge" => "The shortest full-swing club in this bag. It is intended for bunker shots and very short approaches with minimal roll.",
            "Putter" => "The club used on the green. It rolls the ball rather than making a normal airborne shot.",
            _ => "A golf club in the Fairway bag."
        };

        var distance = club.Name == "Putter"
            ? "Putting distance is controlled in feet by the Power setting."
            : $"At 100 percent on a clean, level lie, its normal carry is about {club.CarryYards} yards with about {club.RollYards} yards of roll.";

        return $"{club.Name}. {role} {distance} Actual results still depend on power, lie, wind, elevation, aim, and normal shot variation.";
    }

    public ShotPreview Preview(ShotPlan plan)
        => Preview(plan, new ShotConditions(TargetDistance, BallSurface.Tee, CrosswindMph, 0, 0));

    public ShotPreview Preview(ShotPlan plan, ShotConditions conditions)
    {
        Validate(plan);

        var expectedCarry = ExpectedCarry(plan, conditions);
        var effectiveError = EffectiveError(plan, conditions);
        // The band is expected carry times 1 ± error: a carry of 150 at error 0.065 gives
        // floor(140.25) = 140 and ceil(159.75) = 160, with 1 as the floor.
        var low = Math.Max(1, (int)Math.Floor(expectedCarry * (1 - effectiveError)));
        var high = Math.Max(low, (int)Math.Ceiling(expectedCarry * (1 + effectiveError)));
        var roll = Math.Max(0, (int)Math.Round(plan.Club.RollYards * plan.PowerPercent / 100.0));
        // For 160 yards at error 0.065 with 4 mph of crosswind, the spread is ceil(7.49 + 1.4) = 9
        // yards.
        var sideways = Math.Max(1, (int)Math.Ceiling(((expectedCarry + roll) * (effectiveError * 0.72)) + (Math.Abs(conditions.CrosswindMph) * 0.35)));
        var reliability = effectiveError < 0.045 ? "controlled" : effectiveError < 0.075 ? "moderate" : "wide";
        return new ShotPreview(low, high, roll, sideways, reliability);
    }

    public ShotResult Play(ShotPlan plan, int seed)
        => Play(plan, new ShotConditions(TargetDistance, BallSurface.Tee, CrosswindMph, 0, 0), seed);

    public ShotResult Play(ShotPlan plan, ShotConditions conditions, int seed)
    {
        Validate(plan);
        // Draws come in a fixed order: three for distance, one for roll and three for line.
        // Reordering them changes every seeded result, including the audit's repeat and band
        // checks.
        var random = new Random(seed);
        var expectedCarry = ExpectedCarry(plan, conditions);
        var effectiveError = EffectiveError(plan, conditions);
        // Bell lies in [-1, 1), so carry stays inside the band that Preview reports.
        var distanceError = Bell(random) * effectiveError;
        var carry = Math.Max(1, (int)Math.Round(expectedCarry * (1 + distanceError)));
        var rollFraction = 0.82 + (random.NextDouble() * 0.36);
        var roll = Math.Max(0, (int)Math.Round(plan.Club.RollYards * plan.PowerPercent / 100.0 * rollFraction));
        var totalAlong = carry + roll;
        // Line error is in degrees, at most 18 times the error, which is about ±1.2 degrees at
        // error 0.065.
        var lineError = Bell(random) * effectiveError * 18;
        var direction = (plan.AimDegrees + lineError) * Math.PI / 180.0;
        // Drift is in yards, positive to the right, and scales with carry: 4 mph over a 175-yard
        // carry adds 4 yards.
        var crosswind = conditions.CrosswindMph * carry / 175.0;
        var sidewaysYards = (int)Math.Round(Math.Sin(direction) * totalAlong + crosswind);
        var along = Math.Cos(direction) * totalAlong;
        var distanceToTarget = (int)Math.Round(Math.Sqrt(Math.Pow(conditions.DistanceToTarget - along, 2) + Math.Pow(sidewaysYards, 2)));
        var targetArea = distanceToTarget <= 10 ? "target area" : "practice range";
        // A finish within one yard either side counts as on line.
        var line = sidewaysYards is >= -1 and <= 1 ? "on line" : sidewaysYards < 0 ? $"{Math.Abs(sidewaysYards)} yards left" : $"{sidewaysYards} yards right";
        var description = $"{plan.Club.Name}, {plan.PowerPercent} percent. The ball carried {carry} yards and rolled {roll}. It finished {line}, {distanceToTarget} yards from the target, in the {targetArea}.";
        return new ShotResult(carry, roll, totalAlong, (int)Math.Round(along), sidewaysYards, distanceToTarget, targetArea, description, seed);
    }

    /// <summary>
    /// Because the power exponent is below one, part swings lose less than their share: 50 percent
    /// gives 0.5^0.94 ≈ 0.52 of full carry. Each mph of headwind costs 0.9 percent and each foot of
    /// elevation 0.22 percent, and negative values lengthen the shot.
    /// </summary>
    private static double ExpectedCarry(ShotPlan plan, ShotConditions conditions)
    {
        var powerFactor = plan.PowerPercent / 100.0;
        var lie = conditions.Surface switch { BallSurface.Rough => 0.88, BallSurface.Sand => 0.72, BallSurface.Trees => 0.58, _ => 1.0 };
        var wind = 1 - (conditions.HeadwindMph * 0.009);
        var elevation = 1 - (conditions.ElevationFeet * 0.0022);
        return Math.Max(1, plan.Club.CarryYards * Math.Pow(powerFactor, 0.94) * lie * wind * elevation);
    }

    /// <summary>
    /// Adds 0.0022 per power point above 85 (0.033 at 100 percent), subtracts 0.008 below 70, adds
    /// the lie penalty, then clamps the total to 0.012 to 0.15.
    /// </summary>
    private static double EffectiveError(ShotPlan plan, ShotConditions conditions)
    {
        var hardSwing = Math.Max(0, plan.PowerPercent - 85) * 0.0022;
        var softSwing = plan.PowerPercent < 70 ? -0.008 : 0.0;
        var lie = conditions.Surface switch { BallSurface.Rough => 0.025, BallSurface.Sand => 0.045, BallSurface.Trees => 0.075, _ => 0.0 };
        return Math.Clamp(plan.Club.BaseError + hardSwing + softSwing + lie, 0.012, 0.15);
    }

    private static double Bell(Random random)
        => (random.NextDouble() + random.NextDouble() + random.NextDouble() - 1.5) / 1.5;

    private static void Validate(ShotPlan plan)
    {
        // Membership depends on GolfClub equality, so the audit's made-up "Driver" with other
        // numbers must be refused.
        if (!Clubs.Contains(plan.Club))
            throw new ArgumentException("Choose a club from the Fairway bag.", nameof(plan));
        if (plan.AimDegrees is < -90 or > 90)
            throw new ArgumentOutOfRangeException(nameof(plan), "Aim must be between 90 degrees left and 90 degrees right.");
        if (plan.PowerPercent is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(plan), "Power must be from 1 through 100 percent.");
    }
}
