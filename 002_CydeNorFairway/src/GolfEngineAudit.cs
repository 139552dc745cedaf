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

    public static string BalanceReport(int rounds = 500)
    {
        var scores = new List<int>();
        var failed = 0;
        var incomplete = new Dictionary<string, int>();

        for (var round = 1; round <= rounds; round++)
        {
            var engine = new SoloRoundEngine();
            // Multiplying the round number by a fixed constant gives each round a distinct,
            // repeatable seed.
            var state = engine.Start(round * 104729);
            var safety = 0;
            // The cap of 270 loop steps stops a round that never completes; such rounds are
            // counted as failed rather than scored.
            while (!state.RoundComplete && safety++ < 270)
            {
                if (state.ReliefRequired)
                {
                    // Relief is resolved before checking hole completion, so the script never
                    // advances while relief is still pending.
                    engine.ResolvePenaltyRelief(state, PenaltyReliefChoice.BackOnLine);
                    continue;
                }
                if (state.HoleComplete)
                {
                    engine.AdvanceHole(state);
                    continue;
                }

                if (state.Surface == BallSurface.Green)
                {
                    var holeNumber = SoloRoundEngine.CurrentHole(state).Number;
                    // A fixed aim per hole offsets each green's break, since the script has no
                    // other way to read the putt.
                    var feet = holeNumber switch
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
                    // Putter power is the green distance divided by 0.42, clamped to 1 to 100
                    // percent.
                    engine.Play(state, new ShotPlan(GolfEngine.Clubs[7], feet, Math.Clamp((int)Math.Round(state.GreenDistanceFeet / .42), 1, 100)));
                    continue;
                }

                // The 7 iron is skipped, so distances from 83 to 105 yards use the 9 iron.
                var club = state.DistanceYards switch
                {
                    > 175 => GolfEngine.Clubs[0],
                    > 135 => GolfEngine.Clubs[1],
                    > 105 => GolfEngine.Clubs[2],
                    > 82 => GolfEngine.Clubs[4],
                    > 55 => GolfEngine.Clubs[5],
                    _ => GolfEngine.Clubs[6]
                };
                // Power inverts the carry curve's 0.94 exponent against carry plus roll, then is
                // held between 25 and 95 percent so full swings never add the over-85 error beyond
                // 10 percent.
                var power = Math.Clamp((int)Math.Round(Math.Pow(Math.Clamp(
                    (double)state.DistanceYards / (club.CarryYards + club.RollYards), .01, 1), 1 / 0.94) * 100), 25, 95);
                engine.Play(state, new ShotPlan(club, 0, power));
            }

            if (!state.RoundComplete)
            {
                failed++;
                // Failed rounds are grouped by a text key of their final state, so identical stuck
                // states add up.
                var key = $"hole {state.HoleIndex + 1}, {state.Surface}, relief {state.ReliefRequired}, distance {state.DistanceYards}, green {Math.Round(state.GreenDistanceFeet)}";
                incomplete[key] = incomplete.GetValueOrDefault(key) + 1;
                continue;
            }
            scores.Add(SoloRoundEngine.RelativeToPar(state));
        }

        // Statistics fall back to 0 when no round completed, since Average, Min and Max throw on
        // an empty list.
        var average = scores.Count == 0 ? 0 : scores.Average();
        var best = scores.Count == 0 ? 0 : scores.Min();
        var worst = scores.Count == 0 ? 0 : scores.Max();
        // Even or better counts rounds at or under par; scores of 1 to 4 and 5 or more over fill
        // the other two groups.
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
