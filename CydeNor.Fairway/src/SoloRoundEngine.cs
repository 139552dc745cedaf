/*
 * Runs a nine-hole solo golf round over a fixed course table and keeps all progress in a mutable
 * SoloRoundState that callers pass to every method. Start puts the ball on the first tee. Preview
 * and Play handle each shot: putts are computed here, and other shots go to GolfEngine.
 * PlayFullShot then sorts the landing spot by per-hole yard and lateral bands into out of bounds,
 * penalty area, green, sand, trees, fairway or rough. A penalty area or DeclareUnplayable sets
 * ReliefRequired, which blocks shots until ResolvePenaltyRelief is called. A holed putt completes
 * the hole, AdvanceHole moves on, and SoloRoundStore saves the state as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CydeNor.Fairway;

public sealed class SoloRoundEngine
{
    /// <summary>
    /// Index 0 is hole 1, and the list order is the play order. The hazard, sand, tree and break
    /// values in PlayFullShot, DeclareUnplayable and PlayPutt are keyed by hole Number, so they
    /// must stay in step with the text reports here.
    /// </summary>
    public static IReadOnlyList<HoleDefinition> Holes { get; } = new[]
    {
        new HoleDefinition(1, "Opening Line", 4, 320, 2, 0, 0,
            "A 320-yard par 4. The fairway runs mostly straight to the green.",
            "Light wind from the left. Level ground. Fairway width 34 yards. A shallow bunker begins 35 yards short and 14 yards left of the center of the green.",
            "Medium-speed green. Slight uphill finish with a gentle break left."),
        new HoleDefinition(2, "Pond Rise", 3, 168, -6, 2, 12,
            "A 168-yard par 3 to a raised green.",
            "Moderate wind from the right and a light headwind. The green is 12 feet above the tee. A pond covers the area from 55 to 22 yards short of the green on its right half.",
            "Medium-fast green. The front rises and the final six feet break right."),
        new HoleDefinition(3, "Creek Bend", 5, 475, 3, -2, -5,
            "A 475-yard par 5. The fairway bends left before the final approach.",
            "Light wind from the left with a light tailwind. The landing ground falls five feet. A creek crosses 245 yards from the tee. Trees narrow the inside left of the bend from 205 to 290 yards.",
            "Medium-speed green. The back half slopes toward the front-left."),
        new HoleDefinition(4, "Ridge Road", 4, 355, 5, 0, 14,
            "A 355-yard par 4 climbing to a fairway that bends gently right.",
            "Moderate wind from the left. The green is 14 feet above the tee. Fairway width narrows from 32 to 24 yards. Two bunkers occupy the right side from 145 to 105 yards short of the green.",
            "Medium-speed elevated green. The surface slopes from back-right to front-left."),
        new HoleDefinition(5, "Shelf Green", 3, 137, 1, 2, -18,
            "A 137-yard par 3 descending to a shallow two-level green.",
            "Light headwind. The green is 18 feet below the tee. Bunkers guard the front-left and back-right; there is no penalty area.",
            "Medium-speed two-level green. The cup is on the lower front level; the back tier runs downhill."),
        new HoleDefinition(6, "Long Meadow", 5, 515, -2, 5, 10,
            "A 515-yard par 5 rising gradually through a narrowing middle section.",
            "Moderate headwind. The fairway starts 38 yards wide and narrows to 25 yards between 290 and 360 yards from the tee. Staggered bunkers guard that section. A red penalty-area stream follows the right edge from 135 to 55 yards short of the green.",
            "Large medium-slow green. It rises toward the back and breaks gently right."),
        new HoleDefinition(7, "Short Turn", 4, 302, 0, -3, 0,
            "A 302-yard par 4 bending sharply right around trees.",
            "Light tailwind. Trees begin on the inside right 185 yards from the tee. Out of bounds begins 42 yards left of center. One bunker sits 25 yards short and right of the green.",
            "Medium-fast green. The surface slopes gently toward the front."),
        new HoleDefinition(8, "West Wind", 3, 194, -11, 0, 0,
            "A 194-yard par 3 across exposed level ground.",
            "Strong wind from the right. A broad bunker covers the left half from 28 to 8 yards short of the green. Deep rough begins 18 yards right of center. There is no water.",
            "Medium-speed green, narrow from front to back. It breaks left toward the bunker."),
        new HoleDefinition(9, "Home Water", 4, 388, 3, 0, 6,
            "A 388-yard par 4 descending toward a raised finishing green.",
            "Light wind from the left. The fairway is 35 yards wide in the main landing area. A yellow penalty-area pond covers the center and right from 92 to 58 yards short of the green. A bunker begins 118 yards short and 19 yards left of center.",
            "Medium-fast green raised six feet. It slopes gently frontward and breaks right near the cup.")
    };

    /// <summary>
    /// Used only for shots off the green, both to preview them and to play them.
    /// </summary>
    private readonly GolfEngine golf = new();

    /// <summary>
    /// Creates a fresh state and sets up hole 1 through BeginHole, with the ball on the tee at the
    /// full hole length.
    /// </summary>
    public SoloRoundState Start(int seedBase)
    {
        var state = new SoloRoundState { SeedBase = seedBase };
        BeginHole(state, 0);
        return state;
    }

    /// <summary>
    /// Refuses to preview when the round or hole is finished or relief is pending. On the green it
    /// uses the local putt model; elsewhere it asks GolfEngine under the current hole conditions.
    /// </summary>
    public ShotPreview Preview(SoloRoundState state, ShotPlan plan)
    {
        EnsurePlayable(state);
        return state.Surface == BallSurface.Green ? PreviewPutt(state, plan) : golf.Preview(plan, Conditions(state));
    }

    public RoundShotOutcome Play(SoloRoundState state, ShotPlan plan)
    {
        EnsurePlayable(state);
        var previousDistance = state.DistanceYards;
        var previousLateral = state.LateralYards;
        var previousSurface = state.Surface;
        // The position before the stroke is recorded as the stroke-and-distance point. A later
        // penalty area or unplayable declaration returns the ball here.
        state.ReliefReplayDistance = previousDistance;
        state.ReliefReplayLateral = previousLateral;
        state.ReliefReplaySurface = previousSurface;
        // Each stroke gets its own seed, spaced by 7919 per serial; for example, SeedBase 100 at
        // serial 2 gives 15938. PlayPutt builds its Random from this seed, so the same seed base
        // and the same sequence of plans repeat the same putts.
        var seed = state.SeedBase + state.ShotSerial * 7919;
        // The serial is advanced before the club is checked, so a refused shot (wrong club) still
        // consumes a seed but adds no stroke.
        state.ShotSerial++;
        // Club legality is decided by the club's Name string alone. Only the putter may be used on
        // the green, and it may be used nowhere else.
        if (state.Surface == BallSurface.Green && plan.Club.Name != "Putter") throw new InvalidOperationException("Use the putter on the green.");
        if (state.Surface != BallSurface.Green && plan.Club.Name == "Putter") throw new InvalidOperationException("The putter is available on the green.");
        // The stroke is counted before the outcome is known. An out-of-bounds shot adds its
        // penalty stroke inside PlayFullShot on top of this one.
        state.HoleStrokes++;
        state.TotalStrokes++;
        var outcome = state.Surface == BallSurface.Green
            ? PlayPutt(state, plan, seed)
            : PlayFullShot(state, plan, seed, previousDistance, previousLateral, previousSurface);
        // The entry uses HoleStrokes after the shot, so any out-of-bounds penalty is already
        // included. The log keeps only the newest 300 entries and drops the oldest first.
        state.History.Add($"Hole {CurrentHole(state).Number}, stroke {state.HoleStrokes}. {outcome.FullResult}");
        while (state.History.Count > 300) state.History.RemoveAt(0);
        return outcome;
    }


    /// <summary>
    /// Lateral relief is allowed for a red penalty area or for any unplayable ball. The
    /// outside-bunker option is allowed only for an unplayable ball in sand. Stroke-and-distance
    /// and back-on-the-line are allowed for every pending relief.
    /// </summary>
    public string ResolvePenaltyRelief(SoloRoundState state, PenaltyReliefChoice choice)
    {
        if (!state.ReliefRequired) throw new InvalidOperationException("No relief choice is pending.");
        if (choice == PenaltyReliefChoice.Lateral && state.PenaltyArea != PenaltyAreaKind.Red && !state.ReliefForUnplayableBall) throw new InvalidOperationException("Lateral relief is available only from a red penalty area.");
        if (choice == PenaltyReliefChoice.BackOnLineOutsideBunker && (!state.ReliefForUnplayableBall || !state.UnplayableFromBunker)) throw new InvalidOperationException("Back-on-the-line relief outside a bunker is available only for an unplayable ball in a bunker.");
        if (choice == PenaltyReliefChoice.StrokeAndDistance)
        {
            // Restores the position saved at the start of the last Play call, including its
            // surface, which may be the tee.
            state.DistanceYards = state.ReliefReplayDistance;
            state.LateralYards = state.ReliefReplayLateral;
            state.Surface = state.ReliefReplaySurface;
        }
        else if (choice == PenaltyReliefChoice.BackOnLine)
        {
            state.DistanceYards = state.ReliefBackOnLineDistance;
            // Back-on-the-line from a bunker keeps the ball's offset from the center line, so the
            // dropped ball is still in the same bunker.
            if (!state.UnplayableFromBunker) state.LateralYards = 0;
            state.Surface = state.UnplayableFromBunker ? BallSurface.Sand : BallSurface.Rough;
        }
        else if (choice == PenaltyReliefChoice.Lateral)
        {
            // Lateral relief keeps the distance prepared when relief began and moves the ball to
            // the prepared offset from center.
            state.DistanceYards = state.ReliefLateralDistance;
            state.LateralYards = state.ReliefLateralYards;
            state.Surface = state.UnplayableFromBunker ? BallSurface.Sand : BallSurface.Rough;
        }
        else
        {
            // The outside-bunker choice falls to this branch. It drops the ball on the center line
            // in rough, at least 58 yards out; for example, a 52-yard back-on-the-line point on
            // hole 1 becomes 58.
            state.DistanceYards = Math.Max(state.ReliefBackOnLineDistance, 58);
            state.LateralYards = 0;
            state.Surface = BallSurface.Rough;
        }
        // Only the outside-bunker option costs two strokes; every other choice costs one.
        var penalty = choice == PenaltyReliefChoice.BackOnLineOutsideBunker ? 2 : 1;
        state.HoleStrokes += penalty;
        state.TotalStrokes += penalty;
        state.ReliefRequired = false;
        var description = choice switch
        {
            PenaltyReliefChoice.StrokeAndDistance => "Stroke-and-distance relief at the previous position",
            PenaltyReliefChoice.BackOnLine => "Back-on-the-line relief",
            PenaltyReliefChoice.Lateral => "Lateral relief within two club-lengths of the reference point",
            _ => "Back-on-the-line relief outside the bunker"
        };
        var stroke = penalty == 1 ? "One penalty stroke" : "Two penalty strokes";
        var message = $"{stroke}. {description}. Ball in {state.Surface.ToString().ToLowerInvariant()}, {state.DistanceYards} yards from the hole, {LateralPosition(state.LateralYards)}.";
        // The relief context is cleared after the message is built, so the next penalty area or
        // unplayable declaration starts from a clean slate.
        state.ReliefForUnplayableBall = false; state.UnplayableFromBunker = false;
        state.PenaltyArea = PenaltyAreaKind.None; state.ReliefCause = "";
        state.History.Add(message);
        return message;
    }

    /// <summary>
    /// Allowed only from fairway, rough, trees or sand. Tee, green and holed balls are refused. It
    /// prepares the relief points and leaves the choice to ResolvePenaltyRelief. The
    /// stroke-and-distance point is still the one saved by the last Play call.
    /// </summary>
    public string DeclareUnplayable(SoloRoundState state)
    {
        EnsurePlayable(state);
        if (state.Surface is BallSurface.Tee or BallSurface.Green or BallSurface.Holed) throw new InvalidOperationException("Unplayable-ball relief is available here for balls in the general area or bunker.");
        state.ReliefRequired = true;
        state.ReliefForUnplayableBall = true; state.UnplayableFromBunker = state.Surface == BallSurface.Sand; state.PenaltyArea = PenaltyAreaKind.None;
        // The far edge (yards from the hole) and inner edge (yards from the center line) of each
        // hole's bunker band in PlayFullShot.
        var (bunkerFarEdge, bunkerInnerEdge) = CurrentHole(state).Number switch { 4 => (145, 8), 5 => (28, 6), 6 => (225, 13), 7 => (35, 7), 8 => (28, 5), 9 => (125, 12), _ => (52, 8) };
        // From a bunker the back-on-the-line point is 5 yards further back but no further than the
        // bunker's far edge, e.g. 52 yards on hole 1. Elsewhere it is 10 yards back, capped at the
        // tee distance: 300 yards out on a 320-yard hole gives 310.
        state.ReliefBackOnLineDistance = state.UnplayableFromBunker ? Math.Min(bunkerFarEdge, state.DistanceYards + 5) : Math.Min(CurrentHole(state).Yards, state.DistanceYards + 10);
        // Lateral relief never changes the distance from the hole; it only shifts the ball across.
        state.ReliefLateralDistance = state.DistanceYards;
        // Lateral relief moves the ball 4 yards toward the center line. In a bunker it stops at the
        // bunker's inner edge so it stays in sand, e.g. -10 + 4 = -6 stops at -8 on hole 1.
        state.ReliefLateralYards = state.UnplayableFromBunker ? (state.LateralYards < 0 ? Math.Min(state.LateralYards + 4, -bunkerInnerEdge) : Math.Max(state.LateralYards - 4, bunkerInnerEdge)) : state.LateralYards < 0 ? state.LateralYards + 4 : state.LateralYards - 4;
        // The bunker message lists the bunker-only options and the two-stroke outside choice that
        // ResolvePenaltyRelief checks for.
        var message = state.UnplayableFromBunker ? "Ball declared unplayable in the bunker. Stroke-and-distance, back-on-the-line in the bunker, or lateral relief in the bunker costs one penalty stroke. Back-on-the-line relief outside the bunker costs two." : "Ball declared unplayable. Choose stroke-and-distance, back-on-the-line, or lateral relief. Each option adds one penalty stroke.";
        state.ReliefCause = state.UnplayableFromBunker ? "You declared the ball unplayable in the bunker." : $"You declared the ball unplayable in the {state.Surface.ToString().ToLowerInvariant()}.";
        state.History.Add(message); return message;
    }
    /// <summary>
    /// Returns true only when a finished hole is followed by another hole. After the last hole it
    /// marks the round complete and returns false. TotalStrokes and Scores carry over, while
    /// BeginHole resets the per-hole fields.
    /// </summary>
    public bool AdvanceHole(SoloRoundState state)
    {
        if (!state.HoleComplete || state.RoundComplete) return false;
        if (state.HoleIndex + 1 >= Holes.Count)
        {
            state.RoundComplete = true;
            return false;
        }
        BeginHole(state, state.HoleIndex + 1);
        return true;
    }

    /// <summary>
    /// The index is clamped, so an out-of-range HoleIndex, such as one from a loaded file, still
    /// yields the first or last hole instead of throwing.
    /// </summary>
    public static HoleDefinition CurrentHole(SoloRoundState state) => Holes[Math.Clamp(state.HoleIndex, 0, Holes.Count - 1)];

    /// <summary>
    /// A pending relief takes precedence in the situation text, then the green, then the general
    /// position. The par figure counts completed holes only; for example, 4 on a par 3 and 3 on a
    /// par 4 give +1 and -1, which is even par.
    /// </summary>
    public string CourseReport(SoloRoundState state)
    {
        var hole = CurrentHole(state);
        var situation = state.ReliefRequired ? $"Current situation: mandatory relief. {state.ReliefCause} {ReliefInstructions(state)} No shot may be played until relief is chosen."
            : state.Surface == BallSurface.Green ? $"Green, {Math.Round(state.GreenDistanceFeet, 1)} feet to the cup."
            : $"{state.Surface}, {state.DistanceYards} yards to the hole, {LateralPosition(state.LateralYards)}.";
        var course = state.Surface == BallSurface.Green ? hole.GreenReport : hole.DetailedReport;
        var completed = state.Scores.Count;
        var relative = RelativeToPar(state);
        var relativeText = relative < 0 ? $"{Math.Abs(RelativeToPar(state))} under par" : relative == 0 ? "even par" : $"{RelativeToPar(state)} over par";
        var relief = state.ReliefRequired ? $" The previous position was {state.ReliefReplayDistance} yards from the hole." : "";
        return $"Hole {hole.Number}, {hole.Name}, par {hole.Par}. {situation}{relief} {state.HoleStrokes} strokes this hole, {state.TotalStrokes} total. Round {relativeText} through {completed} completed {(completed == 1 ? "hole" : "holes")}. Hole length from the tee: {hole.Yards} yards. {course}";
    }

    /// <summary>
    /// The checks follow the same rules ResolvePenaltyRelief enforces. An unplayable ball is
    /// checked before the penalty-area kind, and only a red area offers lateral relief.
    /// </summary>
    public string ReliefInstructions(SoloRoundState state)
    {
        if (!state.ReliefRequired) return "No relief choice is pending.";
        if (state.ReliefForUnplayableBall && state.UnplayableFromBunker) return "Choose stroke-and-distance, back-on-the-line in the bunker, or lateral relief in the bunker for one penalty stroke; or back-on-the-line outside the bunker for two penalty strokes.";
        if (state.ReliefForUnplayableBall) return "Choose stroke-and-distance, back-on-the-line, or lateral relief. Each choice adds one penalty stroke.";
        if (state.PenaltyArea != PenaltyAreaKind.Red) return "Choose stroke-and-distance or back-on-the-line relief. Either choice adds one penalty stroke.";
        return "Choose stroke-and-distance, back-on-the-line, or lateral relief. Each choice adds one penalty stroke.";
    }

    /// <summary>
    /// Three or more under par is an albatross, so an ace on a par 5 (-4) is one too. Three or more
    /// over par is spelled out; for example, 7 on a par 4 gives "3 over par".
    /// </summary>
    public static string ScoreName(int strokes, int par) => (strokes - par) switch
    {
        <= -3 => "albatross",
        -2 => "eagle",
        -1 => "birdie",
        0 => "par",
        1 => "bogey",
        2 => "double bogey",
        var value => $"{value} over par"
    };

    /// <summary>
    /// Counts completed holes only; strokes on the hole in progress are not included.
    /// </summary>
    public static int RelativeToPar(SoloRoundState state) => state.Scores.Sum(item => item.Strokes - item.Par);

    /// <summary>
    /// Negative offsets are left and positive are right. Anything within one yard counts as center;
    /// for example, -1 is near the center line and -2 is 2 yards left.
    /// </summary>
    private static string LateralPosition(int yards) => yards < -1 ? $"{Math.Abs(yards)} yards left of center" : yards > 1 ? $"{yards} yards right of center" : "near the center line";

    /// <summary>
    /// The lateral offset adds up across shots, while the distance comes directly from GolfEngine
    /// and is clamped at zero. yardsPlayed measures bands from the tee, and DistanceYards measures
    /// them from the hole. For example, 230 yards out on the 475-yard hole 3 means 245 yards
    /// played, which lands in the creek when the ball is within 34 yards of center.
    /// </summary>
    private RoundShotOutcome PlayFullShot(SoloRoundState state, ShotPlan plan, int seed, int previousDistance, int previousLateral, BallSurface previousSurface)
    {
        var result = golf.Play(plan, Conditions(state), seed);
        state.DistanceYards = Math.Max(0, result.DistanceToTarget);
        state.LateralYards = previousLateral + result.LateralYards;
        var absoluteLateral = Math.Abs(state.LateralYards);
        var hole = CurrentHole(state);
        var yardsPlayed = hole.Yards - state.DistanceYards;
        // The ball is out of bounds beyond 58 yards either side, or beyond 42 yards left on hole
        // 7. The ball is restored to where it was, and a tee shot out of bounds leaves the player
        // hitting again from the tee with two strokes counted.
        if (absoluteLateral > 58 || hole.Number == 7 && state.LateralYards < -42)
        {
            state.HoleStrokes++; state.TotalStrokes++;
            state.DistanceYards = previousDistance;
            state.LateralYards = previousLateral;
            state.Surface = previousSurface;
            return new RoundShotOutcome($"{plan.Club.Name}, {plan.PowerPercent} percent. Out of bounds. One penalty stroke. Replay from {state.DistanceYards} yards.", "Out of bounds. One penalty stroke.", result, false);
        }
        // On hole 2, 112 to 148 yards played is 56 to 20 yards short of the 168-yard green, on the
        // right side from 7 yards.
        var pondShort = hole.Number == 2 && yardsPlayed is >= 112 and <= 148 && state.LateralYards >= 7;
        var creekLanding = hole.Number == 3 && yardsPlayed is >= 238 and <= 253 && absoluteLateral <= 34;
        var streamLanding = hole.Number == 6 && state.DistanceYards is >= 55 and <= 135 && state.LateralYards >= 12;
        var pondLanding = hole.Number == 9 && state.DistanceYards is >= 58 and <= 92 && state.LateralYards >= -12;
        // The surface is not updated here, but the ball's distance and offset now describe where
        // it entered. ReliefRequired blocks further shots until a choice is made. Holes 2 and 9
        // are yellow areas and holes 3 and 6 are red. The back-on-the-line points are fixed
        // yardages, except hole 6, where the point is 18 yards further back, capped at the tee;
        // for example, 100 yards out gives 118. Lateral relief goes to 38 yards off center on the
        // side the ball is on.
        if (pondShort || creekLanding || streamLanding || pondLanding)
        {
            state.ReliefRequired = true;
            state.PenaltyArea = hole.Number is 2 or 9 ? PenaltyAreaKind.Yellow : PenaltyAreaKind.Red;
            state.ReliefForUnplayableBall = false; state.UnplayableFromBunker = false;
            state.ReliefBackOnLineDistance = hole.Number == 2 ? 62 : hole.Number == 3 ? 240 : hole.Number == 6 ? Math.Min(hole.Yards, state.DistanceYards + 18) : 102;
            state.ReliefLateralDistance = hole.Number == 3 ? 232 : Math.Min(hole.Yards, state.DistanceYards + 4);
            state.ReliefLateralYards = state.LateralYards < 0 ? -38 : 38;
            state.ReliefCause = hole.Number == 2 ? "The shot finished in the pond short and right of the green." : hole.Number == 3 ? "The shot entered the creek crossing the fairway 245 yards from the tee." : hole.Number == 6 ? "The shot finished in the stream along the right edge of the approach." : "The shot finished in the pond across the center and right side of the approach.";
            var area = state.PenaltyArea.ToString().ToLowerInvariant();
            var reliefInstructions = state.PenaltyArea == PenaltyAreaKind.Red ? "Choose stroke-and-distance, back-on-the-line, or lateral relief." : "Choose stroke-and-distance or back-on-the-line relief.";
            var resultText = $"{plan.Club.Name}, {plan.PowerPercent} percent. {state.ReliefCause} The ball is submerged in a {area} penalty area and cannot be played as it lies. {reliefInstructions} Relief costs one penalty stroke.";
            return new RoundShotOutcome(resultText, $"{state.ReliefCause} {area} penalty area. {reliefInstructions}", result, false);
        }
        // A ball within 8 yards of the hole counts as on the green, and play switches to putting.
        if (state.DistanceYards <= 8)
        {
            state.Surface = BallSurface.Green;
            // Yards along and across the hole are turned into feet (times 3, squared as 9) and
            // combined. The result is floored at 3 feet. For example, 4 yards out and 2 yards
            // across gives sqrt(144 + 36), about 13.4 feet.
            state.GreenDistanceFeet = Math.Max(3, Math.Sqrt((state.DistanceYards * state.DistanceYards * 9) + (absoluteLateral * absoluteLateral * 9)));
            return new RoundShotOutcome($"{plan.Club.Name}, {plan.PowerPercent} percent. The ball carried {result.CarryYards} yards and rolled {result.RollYards}. Green, {Math.Round(state.GreenDistanceFeet)} feet from the cup.", $"Green. {Math.Round(state.GreenDistanceFeet)} feet from the cup.", result, false);
        }
        // These bands are measured from the hole except on hole 6, which is measured from the tee.
        // Where a sand band overlaps a tree band, sand wins.
        var left = hole.Number == 1 && state.DistanceYards is >= 22 and <= 52 && state.LateralYards is <= -8 and >= -28;
        var right = hole.Number == 4 && state.DistanceYards is >= 105 and <= 145 && state.LateralYards is >= 8 and <= 30;
        var centralLeft = hole.Number == 5 && state.DistanceYards is >= 8 and <= 28 && state.LateralYards is <= -6 and >= -26;
        var rightSandSpot = hole.Number == 6 && yardsPlayed is >= 290 and <= 360 && absoluteLateral is >= 13 and <= 27;
        var shortSand = hole.Number == 7 && state.DistanceYards is >= 15 and <= 35 && state.LateralYards is >= 7 and <= 25;
        var leftSand = hole.Number == 8 && state.DistanceYards is >= 8 and <= 28 && state.LateralYards is <= -5 and >= -30;
        var protectedFront = hole.Number == 9 && state.DistanceYards is >= 95 and <= 125 && state.LateralYards is <= -12 and >= -28;
        var deepLeft = hole.Number == 3 && yardsPlayed is >= 205 and <= 290 && state.LateralYards <= -13;
        var rightTrees = hole.Number == 7 && yardsPlayed is >= 185 and <= 265 && state.LateralYards >= 13;
        // The value is the fairway half-width in yards on each side of center. For example, on
        // hole 8 an offset of 15 is fairway and 18 is rough. The default limit is 18.
        var fairwayLimit = hole.Number switch
        {
            3 when state.DistanceYards > 185 => 13,
            4 when state.DistanceYards <= 125 => 12,
            6 when yardsPlayed is >= 290 and <= 360 => 12,
            8 => 17,
            _ => 18
        };
        var isSand = left || right || centralLeft || rightSandSpot || shortSand || leftSand || protectedFront;
        // The order of precedence is sand first, then trees, then the fairway limit; anything
        // wider than the limit is rough.
        state.Surface = isSand ? BallSurface.Sand : deepLeft || rightTrees ? BallSurface.Trees : absoluteLateral <= fairwayLimit ? BallSurface.Fairway : BallSurface.Rough;
        var summary = state.Surface switch
        {
            BallSurface.Fairway => "Fairway",
            BallSurface.Sand => "Sand",
            BallSurface.Trees => "Trees",
            _ => "Rough"
        };
        var text = $"{plan.Club.Name}, {plan.PowerPercent} percent. The ball carried {result.CarryYards} yards and rolled {result.RollYards}. {summary}, {state.DistanceYards} yards from the hole.";
        return new RoundShotOutcome(text, $"{summary}. {state.DistanceYards} yards from the hole.", result, false);
    }

    /// <summary>
    /// The putt distance in feet is 0.42 times the power, so 50 percent is 21 feet. The sum of two
    /// uniform draws minus 1 gives a triangular error in -1 to 1, scaled by 3.5 percent within 5
    /// feet and 6.5 percent beyond. The hole's break in degrees is added to the aim, and the
    /// sideways miss is tan(angle) times the shorter of the roll and the distance.
    /// </summary>
    private RoundShotOutcome PlayPutt(SoloRoundState state, ShotPlan plan, int seed)
    {
        var random = new Random(seed);
        var hole = CurrentHole(state);
        var nominal = plan.PowerPercent * 0.42;
        var speedWidth = state.GreenDistanceFeet <= 5 ? 0.035 : 0.065;
        var speedError = 1 + (((random.NextDouble() + random.NextDouble()) - 1) * speedWidth);
        var actual = nominal * speedError;
        var breakFactor = hole.Number switch { 1 => -1.4, 2 => 2.2, 3 => -2.6, 4 => -2.0, 5 => 0.8, 6 => 1.5, 7 => 0.6, 8 => -2.8, _ => 2.0 };
        var sideways = Math.Tan((plan.AimDegrees + breakFactor) * Math.PI / 180) * Math.Min(actual, state.GreenDistanceFeet);
        var reachedCup = actual >= state.GreenDistanceFeet;
        var overshoot = actual - state.GreenDistanceFeet;
        var offline = Math.Sqrt(overshoot * overshoot + sideways * sideways);
        var windowRadius = state.GreenDistanceFeet <= 5 ? 0.5 : Math.Min(0.65, 0.32 + (state.GreenDistanceFeet * 0.006));
        // A putt is holed only if it reaches at least 98.5 percent of the distance (96 percent
        // within 5 feet), its overshoot stays inside the window, and it misses by no more than
        // 0.30 feet sideways. For example, a 20-foot putt aimed straight on hole 1 drifts about
        // 0.49 feet left, so it misses even at perfect speed. The window there is 0.32 + 0.12 =
        // 0.44 feet.
        if (actual >= state.GreenDistanceFeet * (state.GreenDistanceFeet <= 5 ? 0.96 : 0.985) && Math.Abs(overshoot) <= windowRadius && Math.Abs(sideways) <= 0.30)
        {
            state.GreenDistanceFeet = 0;
            state.Surface = BallSurface.Holed;
            CompleteHole(state);
            return new RoundShotOutcome($"Putt from {Math.Round(state.GreenDistanceFeet + actual)} feet. Holed. {state.HoleStrokes} strokes, {ScoreName(state.HoleStrokes, hole.Par)}.", $"Holed in {state.HoleStrokes}. {ScoreName(state.HoleStrokes, hole.Par)}.", null, true);
        }
        // The next putt starts from the straight-line miss distance, floored at 0.2 feet, so an
        // unholed ball never sits at zero.
        state.GreenDistanceFeet = Math.Max(0.2, offline);
        var length = !reachedCup ? "short" : overshoot > 0 ? "beyond" : "from";
        var lateral = sideways < -0.4 ? " left of" : sideways > 0.4 ? " right of" : " from";
        var text = $"Putt traveled {Math.Round(actual, 1)} feet and stopped {Math.Round(state.GreenDistanceFeet, 1)} feet{lateral} the cup.";
        // A putt that stopped short gets its own wording, replacing the left, right or beyond
        // text.
        if (length == "short") text = $"Putt stopped short, {Math.Round(state.GreenDistanceFeet, 1)} feet from the cup.";
        return new RoundShotOutcome(text, $"{Math.Round(state.GreenDistanceFeet, 1)} feet from the cup.", null, false);
    }

    /// <summary>
    /// The range spans the low and high speed error around the nominal roll. For example, 50
    /// percent over 5 feet gives floor(19.635) = 19 to ceil(22.365) = 23. The value after the 0 is
    /// ceil(0.945) = 1, never below 1. Break is not included, and powers above 90 percent are
    /// labeled wide.
    /// </summary>
    private ShotPreview PreviewPutt(SoloRoundState state, ShotPlan plan)
    {
        if (plan.Club.Name != "Putter") throw new InvalidOperationException("Use the putter on the green.");
        var nominal = plan.PowerPercent * 0.42;
        var speedWidth = state.GreenDistanceFeet <= 5 ? 0.035 : 0.065;
        return new ShotPreview((int)Math.Floor(nominal * (1 - speedWidth)), (int)Math.Ceiling(nominal * (1 + speedWidth)), 0, Math.Max(1, (int)Math.Ceiling(nominal * 0.045)), plan.PowerPercent > 90 ? "wide" : "controlled");
    }

    /// <summary>
    /// Combines the ball's distance and surface with the current hole's wind and elevation values
    /// for GolfEngine.
    /// </summary>
    private static ShotConditions Conditions(SoloRoundState state)
    {
        var hole = CurrentHole(state);
        return new ShotConditions(state.DistanceYards, state.Surface, hole.CrosswindMph, hole.HeadwindMph, hole.ElevationFeet);
    }

    /// <summary>
    /// Resets only the per-hole fields. TotalStrokes, Scores, History and ShotSerial carry over.
    /// The stroke-and-distance fields are left as they are because Play overwrites them before they
    /// can be used.
    /// </summary>
    private static void BeginHole(SoloRoundState state, int index)
    {
        state.HoleIndex = index;
        state.HoleStrokes = 0;
        state.DistanceYards = Holes[index].Yards;
        state.GreenDistanceFeet = 0;
        state.LateralYards = 0;
        state.Surface = BallSurface.Tee;
        state.HoleComplete = false;
        state.ReliefRequired = false;
        state.PenaltyArea = PenaltyAreaKind.None; state.ReliefForUnplayableBall = false; state.UnplayableFromBunker = false; state.ReliefCause = "";
    }

    /// <summary>
    /// Records the score for the hole. On the last hole it also ends the round, so EnsurePlayable
    /// refuses further shots and AdvanceHole returns false.
    /// </summary>
    private static void CompleteHole(SoloRoundState state)
    {
        var hole = CurrentHole(state);
        state.HoleComplete = true;
        state.Scores.Add(new HoleScore(hole.Number, hole.Par, state.HoleStrokes));
        if (state.HoleIndex == Holes.Count - 1) state.RoundComplete = true;
    }

    /// <summary>
    /// The checks run in order: round finished, then hole finished, then relief pending. Each
    /// blocks shot previews, shots and unplayable declarations with its own message.
    /// </summary>
    private static void EnsurePlayable(SoloRoundState state)
    {
        if (state.RoundComplete) throw new InvalidOperationException("The round is complete.");
        if (state.HoleComplete) throw new InvalidOperationException("Advance to the next hole.");
        if (state.ReliefRequired) throw new InvalidOperationException("Choose a relief option before the next shot.");
    }
}

/// <summary>
/// Saves, loads and deletes a single round file, placed by default under the user's local
/// application data folder.
/// </summary>
public sealed class SoloRoundStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string path;

    public SoloRoundStore(string? filePath = null) =>
        path = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeNor", "Fairway", "solo-round.json");

    public bool Exists => File.Exists(path);

    public void Save(SoloRoundState state)
    {
        // The full JSON is written to a side file first, and only then moved over the real file
        // with overwrite. The existing save is replaced only after the new text has been
        // completely written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, Options));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Returns null when the file is missing or its JSON cannot be parsed. Other read errors are
    /// not caught and reach the caller.
    /// </summary>
    public SoloRoundState? Load()
    {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<SoloRoundState>(File.ReadAllText(path)); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Does nothing when no save file exists.
    /// </summary>
    public void Delete() { if (File.Exists(path)) File.Delete(path); }
}
