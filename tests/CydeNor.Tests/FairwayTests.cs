/*
 * Tests the golf engine through its Clubs list, its built-in audit, and a solo round engine and
 * store. Each test starts a round from a seed and sometimes rewrites the state's lie directly. It
 * then plays shots or takes penalty relief and checks the resulting distance, surface, strokes and
 * scores. The store test saves a round to a fresh temporary folder, reads it back, and checks that
 * a broken file loads as null.
 */
using CydeNor.Fairway;

namespace CydeNor.Tests;

public class FairwayTests
{
    /// <summary>
    /// Tests pick clubs by index. Index 7 is the club the engine accepts on the green, and index 5
    /// is refused there.
    /// </summary>
    private static readonly IReadOnlyList<GolfClub> Clubs = GolfEngine.Clubs;

    [Fact]
    public void AuditPasses() => GolfEngineAudit.Run();

    [Fact]
    public void BalanceReportCompletesItsRounds() =>
        Assert.Contains("Completed: 500; failed: 0", GolfEngineAudit.BalanceReport(500));

    [Fact]
    public void OutOfBoundsReplaysFromThePreviousLieWithAPenalty()
    {
        // Seed 7 with club 0 and plan values 90 and 100 sends the tee shot out of bounds. The ball
        // returns to the tee at 320 yards with the hole's stroke count at 2 after a single swing.
        var engine = new SoloRoundEngine();
        var state = engine.Start(7);
        var outcome = engine.Play(state, new ShotPlan(Clubs[0], 90, 100));
        Assert.StartsWith("Out of bounds", outcome.ShortAnnouncement);
        Assert.Equal((2, 320, BallSurface.Tee), (state.HoleStrokes, state.DistanceYards, state.Surface));
    }

    [Fact]
    public void StrokeAndDistanceReturnsToThePreviousLie()
    {
        var engine = new SoloRoundEngine();
        var state = engine.Start(7);
        engine.Play(state, new ShotPlan(Clubs[0], 0, 80));
        var (distance, surface) = (state.DistanceYards, state.Surface);
        // The first shot leaves the ball off the tee and short of 320 yards. Stroke and distance
        // relief moves it back to the tee at 320 with 2 strokes counted.
        engine.DeclareUnplayable(state);
        engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.StrokeAndDistance);
        Assert.Equal((320, BallSurface.Tee, 2), (state.DistanceYards, state.Surface, state.HoleStrokes));
        Assert.NotEqual(BallSurface.Tee, surface);
        Assert.True(distance < 320);
    }

    [Fact]
    public void UnplayableReliefInARightSideBunkerStaysInThatBunker()
    {
        var engine = new SoloRoundEngine();
        var state = engine.Start(5);
        (state.HoleIndex, state.Surface, state.DistanceYards, state.LateralYards) = (3, BallSurface.Sand, 120, 20);
        // On hole index 3, with the ball in sand 120 yards out and 20 yards to the side,
        // back-on-line relief adds 5 yards to give 125 and keeps the offset and the sand. Lateral
        // relief then cuts the offset from 20 to 16 and keeps the distance.
        engine.DeclareUnplayable(state);
        engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.BackOnLine);
        Assert.Equal((125, 20, BallSurface.Sand), (state.DistanceYards, state.LateralYards, state.Surface));
        engine.DeclareUnplayable(state);
        engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.Lateral);
        Assert.Equal((125, 16), (state.DistanceYards, state.LateralYards));
    }

    [Fact]
    public void AGreenLieTurnsItsSidewaysYardsIntoFeet()
    {
        var engine = new SoloRoundEngine();
        var state = engine.Start(1);
        (state.Surface, state.DistanceYards) = (BallSurface.Fairway, 40);
        // From 40 yards on the fairway, club 6 with values 5 and 80 lands on the green 5 yards out
        // and 4 to the side. The green distance is 3 times the straight-line yards: 3 × √41 ≈
        // 19.21 feet, checked to six places.
        engine.Play(state, new ShotPlan(Clubs[6], 5, 80));
        Assert.Equal((BallSurface.Green, 5, 4), (state.Surface, state.DistanceYards, state.LateralYards));
        Assert.Equal(3 * Math.Sqrt(5 * 5 + 4 * 4), state.GreenDistanceFeet, 6);
    }

    [Fact]
    public void GreenNeedsThePutterAndAHoledPuttCompletesTheHole()
    {
        var engine = new SoloRoundEngine();
        var state = engine.Start(3);
        // A putter off the tee throws and counts nothing, leaving both stroke counts at 0 and
        // ShotSerial at 1. On the green, playing club 5 and previewing club 0 both throw.
        Assert.Throws<InvalidOperationException>(() => engine.Play(state, new ShotPlan(Clubs[7], 0, 50)));
        Assert.Equal((0, 0, 1), (state.HoleStrokes, state.TotalStrokes, state.ShotSerial));
        state.Surface = BallSurface.Green;
        Assert.Throws<InvalidOperationException>(() => engine.Play(state, new ShotPlan(Clubs[5], 0, 50)));
        Assert.Throws<InvalidOperationException>(() => engine.Preview(state, new ShotPlan(Clubs[0], 0, 50)));
        // An unfinished hole cannot be advanced, so AdvanceHole returns false.
        Assert.False(engine.AdvanceHole(state));
        RoundShotOutcome outcome;
        var putts = 0;
        // Each try resets the putt to 4 feet, with a cap of 50 tries. The single score recorded is
        // hole 1, the value 4 and the putt count, which also equals the round total because no
        // other stroke counted.
        do
        {
            state.GreenDistanceFeet = 4;
            outcome = engine.Play(state, new ShotPlan(Clubs[7], 1, 10));
            putts++;
        }
        while (!outcome.Holed && putts < 50);
        Assert.True(outcome.Holed && state.HoleComplete);
        Assert.Equal(new HoleScore(1, 4, putts), Assert.Single(state.Scores));
        Assert.Equal(putts, state.TotalStrokes);
        // A completed hole refuses further play. Advancing then moves to hole index 1 on the tee
        // at 168 yards.
        Assert.Throws<InvalidOperationException>(() => engine.Play(state, new ShotPlan(Clubs[7], 1, 10)));
        Assert.True(engine.AdvanceHole(state));
        Assert.Equal((1, 168, BallSurface.Tee), (state.HoleIndex, state.DistanceYards, state.Surface));
    }

    [Fact]
    public void StoreRoundTripsAndReadsAMalformedSaveAsNone()
    {
        // A new GUID-named folder keeps each run's save file apart, so saving must create that
        // folder.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "round.json");
        var store = new SoloRoundStore(file);
        var state = new SoloRoundEngine().Start(11);
        state.SelectedClub = "5 iron";
        state.History.Add("Hole 1, stroke 1.");
        store.Save(state);
        var loaded = store.Load()!;
        Assert.Equal(("5 iron", 11, 320), (loaded.SelectedClub, loaded.SeedBase, loaded.DistanceYards));
        Assert.Equal(state.History, loaded.History);
        // Broken JSON makes Load return null instead of throwing, and Delete removes the file so
        // Exists is false.
        File.WriteAllText(file, "{ not json");
        Assert.Null(store.Load());
        store.Delete();
        Assert.False(store.Exists);
    }
}
