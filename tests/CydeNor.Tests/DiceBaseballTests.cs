/*
 * Tests the dice baseball rules, the sound plans and the text catalog through the public Match,
 * GameSounds and Catalog types. A match's results vary with its seed, so most tests set up a state
 * and then search seeds until a play gives the wanted result. They set the state through
 * reflection or the public Bases and Runs arrays, then check the state that follows. The count
 * test plays one fixed seed under full rules. The catalog test checks that each key it looks up
 * has text and takes the right number of formatted values.
 */
using CydeNor.DiceBaseball;

namespace CydeNor.Tests;

public class DiceBaseballTests
{
    /// <summary>
    /// Writes an int property of Match by name so a test can start from a chosen inning, side or
    /// out count. A name that Match lacks makes GetProperty return null, and the null-forgiving
    /// call then throws.
    /// </summary>
    private static void Set(Match match, string property, int value) => typeof(Match).GetProperty(property)!.SetValue(match, value);

    /// <summary>The first seeded match whose play gives the wanted result, after the setup.</summary>
    private static Match PlayUntil(string wanted, Action<Match> setup, string pitch = "pitchout", string action = "normal", bool fullGame = false)
    {
        // Tries seeds 0 through 499, each on a new match with the same setup and pitch. The match
        // returned is the first whose single play gave the wanted string, and if no seed reaches
        // that result the helper throws rather than passing.
        for (var seed = 0; seed < 500; seed++)
        {
            var match = new Match(seed, fullGame);
            setup(match);
            match.ChoosePitch(pitch);
            if (match.Play(action) == wanted) return match;
        }
        throw new InvalidOperationException($"No seed gave {wanted}.");
    }

    [Fact]
    public void RefusalsNeedAPitchARunnerAndRoom()
    {
        // Checks refusals in order on one match. Playing before a pitch is chosen is refused, and
        // a second ChoosePitch throws. Later calls still reach the steal and bunt rules instead of
        // "needPitch", so a refused play leaves the chosen pitch in place.
        var match = new Match(1);
        Assert.Equal("needPitch", match.Play("normal"));
        match.ChoosePitch("challenge");
        Assert.Throws<InvalidOperationException>(() => match.ChoosePitch("careful"));
        Assert.Equal("noSteal", match.Play("steal"));
        Assert.Equal("noBunt", match.Play("bunt"));
        // With first and second both taken a steal is still refused, and with two outs a bunt is
        // refused even with runners on.
        match.Bases[0] = match.Bases[1] = true;
        Assert.Equal("noSteal", match.Play("steal"));
        Set(match, "Outs", 2);
        Assert.Equal("noBunt", match.Play("bunt"));
        // An unknown action or pitch name throws ArgumentException instead of returning a refusal
        // string.
        Assert.Throws<ArgumentException>(() => match.Play("take"));
        Assert.Throws<ArgumentException>(() => new Match(1).ChoosePitch("spitball"));
    }

    [Fact]
    public void WalkForcesOnlyTheRunnersBehind()
    {
        // Runs[0] belongs to side 0, the side that bats first. With the bases loaded a walk forces
        // in exactly one run and every base stays filled.
        var loaded = PlayUntil("walk", match => match.Bases[0] = match.Bases[1] = match.Bases[2] = true);
        Assert.Equal(1, loaded.Runs[0]);
        Assert.Equal([true, true, true], loaded.Bases);
        // A lone runner on third is not forced, so the walk puts the batter on first, scores
        // nothing and leaves third occupied.
        var third = PlayUntil("walk", match => match.Bases[2] = true);
        Assert.Equal(0, third.Runs[0]);
        Assert.Equal([true, false, true], third.Bases);
    }

    [Fact]
    public void ThirdOutChangesSidesAndClearsTheBases()
    {
        // A third out in the top half hands the bat to side 1 in the same inning, resets outs to 0
        // and empties the bases. A third out in the bottom half returns to side 0 in inning 2
        // without finishing the game.
        var match = PlayUntil("out", match => { Set(match, "Outs", 2); match.Bases[0] = true; });
        Assert.Equal((1, 0, 1, false), (match.Side, match.Outs, match.Inning, match.Bases[0]));
        var bottom = PlayUntil("out", match => { Set(match, "Side", 1); Set(match, "Outs", 2); });
        Assert.Equal((0, 2, false), (bottom.Side, bottom.Inning, bottom.Finished));
    }

    [Fact]
    public void NinthInningEndsOnAWalkOffOrSkipsTheBottom()
    {
        // In the bottom of the ninth a bases-loaded walk puts the home side ahead 1 to 0 and ends
        // the match at once. Any later play then returns "finished".
        var walkOff = PlayUntil("walk", match =>
        {
            Set(match, "Inning", 9); Set(match, "Side", 1);
            match.Bases[0] = match.Bases[1] = match.Bases[2] = true;
        });
        Assert.True(walkOff.Finished);
        Assert.Equal("finished", walkOff.Play("normal"));
        // With side 1 ahead 1 to 0 when the top of the ninth ends, the bottom half is not played:
        // the match finishes with Side left at 0.
        var skipped = PlayUntil("out", match => { Set(match, "Inning", 9); Set(match, "Outs", 2); match.Runs[1] = 1; });
        Assert.Equal((true, 0), (skipped.Finished, skipped.Side));
        // Tied 0 to 0 when the bottom of the ninth ends, play goes on to inning 10 with side 0
        // batting.
        var extra = PlayUntil("out", match => { Set(match, "Inning", 9); Set(match, "Side", 1); Set(match, "Outs", 2); });
        Assert.Equal((false, 10, 0), (extra.Finished, extra.Inning, extra.Side));
    }

    [Fact]
    public void FullRulesKeepTheCount()
    {
        // Each loop reads the count before one taken pitch and compares it with the count
        // afterwards. A ball adds exactly one ball and a called strike exactly one strike.
        var match = new Match(5, fullGame: true);
        for (var pitch = 0; pitch < 60; pitch++)
        {
            var (balls, strikes, outs) = (match.Balls, match.Strikes, match.Outs);
            match.ChoosePitch("pitchout");
            var result = match.Play("take");
            if (result == "ball") Assert.Equal((balls + 1, strikes), (match.Balls, match.Strikes));
            else if (result == "calledStrike") Assert.Equal((balls, strikes + 1), (match.Balls, match.Strikes));
            else
            {
                // Any other result must end the at bat and reset the count to 0 and 0. A walk may
                // come only from three balls and a strikeout only from two strikes. A strikeout
                // adds one out, or leaves outs at 0 when it was the third out of the half inning.
                Assert.Contains(result, new[] { "walk", "strikeout" });
                Assert.Equal((0, 0), (match.Balls, match.Strikes));
                Assert.True(result == "walk" ? balls == 3 : strikes == 2 && (match.Outs == outs + 1 || match.Outs == 0));
            }
        }
    }

    [Fact]
    public void SoundsFollowThePlayInOrder()
    {
        // Each result maps to an ordered list of sound names. In these cases either flag adds
        // "inning_organ" at the end, and a result with no sounds, such as "started", gives an
        // empty list.
        Assert.Equal(["bat_hit", "home_run_crowd", "inning_organ"], GameSounds.Plan("homer", true, false));
        Assert.Equal(["bunt_contact", "umpire_out"], GameSounds.Plan("buntGood", false, false));
        Assert.Equal(["bunt_contact", "umpire_strike_three"], GameSounds.Plan("buntStrikeout", false, false));
        Assert.Equal(["swing_miss", "glove_catch"], GameSounds.Plan("swingStrike", false, false));
        Assert.Equal(["glove_catch", "umpire_strike_three", "inning_organ"], GameSounds.Plan("strikeout", false, true));
        Assert.Equal(["base_slide", "umpire_out"], GameSounds.Plan("stealOut", false, false));
        Assert.Empty(GameSounds.Plan("started", false, false));
    }

    /// <summary>Every key the code looks up, with the number of values its caller formats into it.</summary>
    private static readonly Dictionary<string, int> Keys = new()
    {
        ["bases"] = 3, ["battingPhase"] = 2, ["pitchingPhase"] = 2, ["briefOuts"] = 1, ["count"] = 2, ["matchup"] = 3,
        ["onlineWinner"] = 1, ["scored"] = 2, ["soloRecord"] = 2, ["status"] = 5, ["tableRow"] = 4, ["teamDisplay"] = 2, ["winner"] = 3
    };

    /// <summary>
    /// Keys whose text takes no formatted values, joined by spaces so the test can split them. A
    /// brace in any of their texts fails the check.
    /// </summary>
    private const string Plain =
        "away home bunt normal power steal take careful challenge pitchout carefulHelp challengeHelp pitchoutHelp chooseTable close " +
        "closeTable createTable joinTable refreshTables resumeTable computerThinking crowdVolume effectsVolume currentState empty occupied " +
        "errorConnection errorPending errorNotSeated errorSelectTable errorRequest finished forfeit forfeitConfirm formatHelp notice " +
        "localPitching title formatLabel fullFormat quickFormat halfEnd help helpText history modeOnline modeSolo modeTitle new newStarted " +
        "onlineForfeitResult onlineHelp onlineSignInHelp onlineTestingNotice onlineTitle pitchLocked retryAction returnLobby soloBatting " +
        "soloPitching soundChoose soundPreview soundStop soundMute soundMuted soundUnmuted soundSettings tableCreated tablesLabel teamLabel " +
        "teamDefault top bottom turnDelay waitingOpponent yourBat yourPitch leave phase_waiting phase_playing phase_finished needPitch noSteal " +
        "noBunt stealSafe stealOut buntGood buntBad out walk single double triple homer ball calledStrike swingStrike strikeout foul buntStrikeout";

    [Fact]
    public void CatalogHoldsEveryKeyWithItsPlaceholders()
    {
        // The text for "errorRequest" is treated as what a missing key yields, so any other key
        // returning that same text counts as missing. Each plain key and each "sound_" key built
        // from a game sound event must also hold no brace.
        var fallback = Catalog.T("errorRequest");
        foreach (var key in Plain.Split(' ').Concat(GameSounds.Events.Select(name => "sound_" + name)))
        {
            Assert.True(key == "errorRequest" || Catalog.T(key) != fallback, $"{key} is missing");
            Assert.DoesNotContain("{", Catalog.T(key));
        }
        foreach (var (key, count) in Keys)
        {
            // For a key taking three values, the markers <0>, <1> and <2> are formatted in and
            // every one must appear in the result, so a dropped placeholder fails. string.Format
            // also throws if the text refers to an index beyond the count.
            var values = Enumerable.Range(0, count).Select(index => (object)$"<{index}>").ToArray();
            var text = string.Format(Catalog.T(key), values);
            Assert.All(values, value => Assert.Contains((string)value, text));
        }
    }
}
