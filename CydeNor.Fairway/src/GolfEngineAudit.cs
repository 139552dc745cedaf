/*
 * Self-tests the course data and shot engine, and summarises scripted rounds for balance. Run
 * calls Require for each rule, so the first broken rule throws with its message, while Refused
 * turns an expected rejection into true. The relief checks mutate one SoloRoundEngine state in
 * sequence, so each step depends on the strokes and surface left by the step before. Run ends by
 * building a small BalanceReport and matching its completion line.
 */
namespace CydeNor.Fairway;

internal static class GolfEngineAudit
{
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// The deterministic engine and data check behind --audit: the first failure throws, so the
    /// process ends non-zero; a pass says so.
    /// </summary>
    public static void Run()
    {
        var holes = SoloRoundEngine.Holes;
        Require(holes.Count == 9, "The course must have nine holes.");
        for (var index = 0; index < holes.Count; index++)
        {
            var hole = holes[index];
            Require(hole.Number == index + 1, $"Hole {index + 1} is out of order.");
            Require(hole.Par is >= 3 and <= 5 && hole.Yards > 0, $"Hole {hole.Number} has an impossible par or length.");
            Require(!string.IsNullOrWhiteSpace(hole.BasicReport) && !string.IsNullOrWhiteSpace(hole.DetailedReport) && !string.IsNullOrWhiteSpace(hole.GreenReport), $"Hole {hole.Number} lacks a report.");
        }
        var clubs = GolfEngine.Clubs;
        Require(clubs.Count == 8 && clubs[^1].Name == "Putter", "The bag must hold eight clubs ending with the putter.");
        // Zip with Skip(1) forms the seven neighbouring pairs. Dropping the last pair leaves out
        // the putter, so only the full-swing clubs must fall in carry.
        Require(clubs.Zip(clubs.Skip(1)).Take(clubs.Count - 2).All(pair => pair.First.CarryYards > pair.Second.CarryYards), "Full-swing clubs must carry less as the bag goes down.");

        var golf = new GolfEngine();
        // Each club except the putter is played at aim 0 and 80 percent. A seed must repeat its
        // result, and all 200 seeds must land inside the default-condition preview.
        foreach (var club in clubs.Take(clubs.Count - 1))
        {
            var plan = new ShotPlan(club, 0, 80);
            Require(golf.Play(plan, 42) == golf.Play(plan, 42), $"{club.Name} does not repeat for the same seed.");
            var preview = golf.Preview(plan);
            for (var seed = 0; seed < 200; seed++)
            {
                var carry = golf.Play(plan, seed).CarryYards;
                Require(carry >= preview.MinimumCarry && carry <= preview.MaximumCarry, $"{club.Name} carried {carry} yards outside its preview.");
            }
        }
        Require(Refused(() => golf.Play(new ShotPlan(new GolfClub("Driver", 300, 20, 0.01), 0, 80), 1)), "A club outside the bag was accepted.");
        // Each call goes one step past the accepted range: ±91 against ±90 for aim, and 0 and 101
        // against 1 to 100 for power.
        Require(Refused(() => golf.Play(new ShotPlan(clubs[0], 91, 80), 1)) && Refused(() => golf.Play(new ShotPlan(clubs[0], -91, 80), 1)), "Aim beyond 90 degrees was accepted.");
        Require(Refused(() => golf.Play(new ShotPlan(clubs[0], 0, 0), 1)) && Refused(() => golf.Play(new ShotPlan(clubs[0], 0, 101), 1)), "Power outside 1 to 100 was accepted.");

        var engine = new SoloRoundEngine();
        var state = engine.Start(1);
        Require(Refused(() => engine.DeclareUnplayable(state)), "An unplayable ball was declared on the tee.");
        Require(Refused(() => engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.BackOnLine)), "Relief was taken with none pending.");
        // The surface is set directly, so the ball leaves the tee without a shot being played.
        state.Surface = BallSurface.Rough;
        engine.DeclareUnplayable(state);
        Require(Refused(() => engine.Play(state, new ShotPlan(clubs[2], 0, 80))), "A shot was played while relief was pending.");
        Require(Refused(() => engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.BackOnLineOutsideBunker)), "Relief outside a bunker was offered for a ball out of sand.");
        engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.Lateral);
        Require(state.HoleStrokes == 1 && !state.ReliefRequired, "Unplayable relief must cost one stroke and end the relief.");
        state.Surface = BallSurface.Sand;
        engine.DeclareUnplayable(state);
        engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.BackOnLineOutsideBunker);
        // One stroke comes from the lateral relief and two from this bunker relief.
        Require(state.HoleStrokes == 3 && state.Surface == BallSurface.Rough && state.DistanceYards >= 58, "Relief outside a bunker must cost two strokes and drop the ball in the rough.");
        // The flags are forced by hand so that the yellow-versus-red lateral rule is tested
        // without playing into a hazard.
        state.ReliefRequired = true;
        state.PenaltyArea = PenaltyAreaKind.Yellow;
        Require(Refused(() => engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.Lateral)), "Lateral relief was allowed from a yellow penalty area.");
        state.PenaltyArea = PenaltyAreaKind.Red;
        // There is no Require here, so a refusal throws and ends the audit.
        engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.Lateral);

        const int rounds = 20;
        var report = BalanceReport(rounds);
        Require(report.Contains($"Completed: {rounds}; failed: 0"), "A scripted balance round did not complete.");
        Console.WriteLine("Fairway audit passed.");
    }

    /// <summary>
    /// ArgumentOutOfRangeException counts as a refusal because it derives from ArgumentException.
    /// Any exception other than these two types escapes and fails the run.
    /// </summary>
    private static bool Refused(Action action)
    {
        try { action(); return false; }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { return true; }
    }

    public static string BalanceReport(int rounds = 500)
    {
        var scores = new List<int>();
        var failed = 0;
        var incomplete = new Dictionary<string, int>();

        for (var round = 1; round <= rounds; round++)
        {
            var engine = new SoloRoundEngine();
            // The seed depends only on the round number, so a given round count replays the same
            // rounds.
            var state = engine.Start(round * 104729);
            var safety = 0;
            // The cap counts every pass, including reliefs and hole advances, so a stalled round
            // ends up as incomplete instead of looping.
            while (!state.RoundComplete && safety++ < 270)
            {
                if (state.ReliefRequired)
                {
                    engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.BackOnLine);
                    continue;
                }
                if (state.HoleComplete)
                {
                    engine.AdvanceHole(state);
                    continue;
                }

                // The putter uses a fixed aim per hole and power of feet divided by 0.42, so a
                // 21-foot putt is played at 50 percent.
                if (state.Surface == BallSurface.Green)
                {
                    var holeNumber = SoloRoundEngine.CurrentHole(state).Number;
                    var aim = holeNumber switch
                    {
                        1 => 1,
                        2 => -2,
                        3 => 3,
                        4 => 2,
                        5 => -1,
                        6 => -2,
                        7 => -1,
                        8 => 3,
                        _ => -2
                    };
                    engine.Play(state, new ShotPlan(GolfEngine.Clubs[7], aim, Math.Clamp((int)Math.Round(state.GreenDistanceFeet / .42), 1, 100)));
                    continue;
                }

                // Index 3 is never chosen.
                var club = state.DistanceYards switch
                {
                    > 175 => GolfEngine.Clubs[0],
                    > 135 => GolfEngine.Clubs[1],
                    > 105 => GolfEngine.Clubs[2],
                    > 82 => GolfEngine.Clubs[4],
                    > 55 => GolfEngine.Clubs[5],
                    _ => GolfEngine.Clubs[6]
                };
                // Inverts the 0.94 power curve against carry plus roll: a distance of half that
                // total gives 0.5^(1/0.94) ≈ 0.48, or 48 percent, kept within 25 to 95.
                var power = Math.Clamp((int)Math.Round(Math.Pow(Math.Clamp(
                    (double)state.DistanceYards / (club.CarryYards + club.RollYards), .01, 1), 1 / 0.94) * 100), 25, 95);
                engine.Play(state, new ShotPlan(club, 0, power));
            }

            // Unfinished rounds are tallied by state key and add no score.
            if (!state.RoundComplete)
            {
                failed++;
                var key = $"hole {state.HoleIndex + 1}, {state.Surface}, relief {state.ReliefRequired}, distance {state.DistanceYards}, green {Math.Round(state.GreenDistanceFeet)}";
                incomplete[key] = incomplete.GetValueOrDefault(key) + 1;
                continue;
            }
            scores.Add(SoloRoundEngine.RelativeToPar(state));
        }

        // An empty score list reports zeros, because Average, Min and Max throw on an empty
        // sequence.
        var average = scores.Count == 0 ? 0 : scores.Average();
        var best = scores.Count == 0 ? 0 : scores.Min();
        var worst = scores.Count == 0 ? 0 : scores.Max();
        // The format strings print a zero score as "even".
        var even = scores.Count(value => value <= 0);
        var over = scores.Count(value => value is >= 1 and <= 4);
        var far = scores.Count(value => value >= 5);
        var incompleteText = string.Join("; ", incomplete
            .OrderByDescending(item => item.Value)
            .Take(5)
            .Select(item => $"{item.Key} ({item.Value})"));
        return $"Fairway balance sample ({rounds} scripted nine-hole rounds)\r\n" +
            $"Completed: {scores.Count}; failed: {failed}\r\n" +
            $"Average: {average:+0.00;-0.00;even} relative to par\r\n" +
            $"Best: {best:+0;-0;even}; worst: {worst:+0;-0;even}\r\n" +
            $"Even or better: {even}\r\n" +
            $"1 to 4 over: {over}\r\n" +
            $"5 or more over: {far}\r\n" +
            $"Common incomplete states: {incompleteText}\r\n" +
            "The script chooses clubs and power by distance, compensates known green break, and does not adapt aim for wind or hazards.";
    }
}
