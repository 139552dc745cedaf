/*
 * Tests the word dice game: spelling from a round's seven letters, scoring per category,
 * recording, the three-roll limit, and how a Match passes turns and reports results. Rolled rolls
 * once and then overwrites the letters, giving tests a known card. Score follows the order a turn
 * needs: roll, record one category, then advance.
 */
using CydeNor.WordYahtzee;

namespace CydeNor.Tests;

public class WordYahtzeeTests
{
    /// <summary>A rolled card showing the given seven letters.</summary>
    private static Round Rolled(string letters)
    {
        var round = new Round();
        round.Roll();
        // Roll comes first because an unrolled round can spell nothing. The copy then replaces the
        // random letters, and the string must fit within Letters.
        letters.ToCharArray().CopyTo(round.Letters, 0);
        return round;
    }

    [Fact]
    public void WordsAreSpelledFromTheDiceEachUsedOnce()
    {
        // Each die may be used only once, so "TACT" fails for want of a second T and eight letters
        // exceed the seven dice. "AT" fails even though both letters are present.
        Assert.False(new Round().CanSpell("CAT"));
        var round = Rolled("CATEQUZ");
        Assert.True(round.CanSpell("CAT"));
        Assert.False(round.CanSpell("TACT"));
        Assert.False(round.CanSpell("AT"));
        Assert.False(round.CanSpell("CATEQUZS"));
    }

    [Fact]
    public void EachCategoryScoresItsWords()
    {
        var round = Rolled("QUARTZE");
        // On the QUARTZE card, category 1 gives QUAT 8 points while category 0 refuses it, and
        // categories 6 and 7 give QUARTZ 12 and QUAT 4. Points returns null wherever a word does
        // not qualify.
        Assert.Equal(8, round.Points(1, "QUAT"));
        Assert.Null(round.Points(0, "QUAT"));
        Assert.Equal(8, round.Points(5, "QUAT"));
        Assert.Null(Rolled("CATSXYZ").Points(5, "CATS"));
        Assert.Equal(12, round.Points(6, "QUARTZ"));
        Assert.Null(Rolled("CATEQUZ").Points(6, "CATE"));
        Assert.Equal(4, round.Points(7, "QUAT"));
        Assert.Null(round.Points(7, "DOG"));
    }

    [Fact]
    public void RecordingNeedsARollAndAnOpenCategory()
    {
        var round = new Round();
        // Recording before any roll is ignored. After a roll, recording sets the score, resets
        // rolls to 0 and clears held dice. A second record into the filled category is ignored and
        // leaves the roll count at 1.
        round.Record(0, 6);
        Assert.Null(round.Scores[0]);
        round.Roll();
        round.Held[0] = true;
        round.Record(0, 6);
        Assert.Equal((6, 0, false), (round.Scores[0], round.Rolls, round.Held[0]));
        round.Roll();
        round.Record(0, 8);
        Assert.Equal((6, 1), (round.Scores[0], round.Rolls));
    }

    [Fact]
    public void RollsStopAtThreeOrWithEveryDieHeld()
    {
        var round = new Round();
        round.Roll();
        var kept = round.Letters[2];
        round.Held[2] = true;
        // Five more roll calls stop at three in total, and the held die keeps its letter
        // throughout. With every die held, a roll call does nothing and the count stays at 1.
        for (var roll = 0; roll < 5; roll++) round.Roll();
        Assert.Equal((3, kept), (round.Rolls, round.Letters[2]));
        var held = new Round();
        held.Roll();
        Array.Fill(held.Held, true);
        held.Roll();
        Assert.Equal(1, held.Rolls);
    }

    private static void Score(Match match, int category, int points)
    {
        match.Current.Roll();
        match.Current.Record(category, points);
        match.Advance();
    }

    [Fact]
    public void SoloGameKeepsTheTurnUntilTheCardIsFull()
    {
        // With one player, Advance keeps the same round object until every category is scored.
        var match = new Match(1);
        var card = match.Current;
        for (var category = 0; category < Round.Categories.Length; category++)
        {
            Assert.False(match.Finished);
            Score(match, category, 2);
            Assert.Same(card, match.Current);
        }
        Assert.True(match.Finished);
    }

    [Fact]
    public void MatchTakesTurnsUntilEveryCardIsFull()
    {
        // Players alternate category by category. Player 2 gets 6 instead of 4 in category 0, so
        // totals of 32 (8 × 4) and 34 (6 + 7 × 4) follow from eight categories, and Result names
        // the higher.
        var match = new Match(2);
        Assert.Equal((true, false, "Player 1"), (match.IsGroup, match.Started, match.CurrentPlayer));
        match.Current.Roll();
        Assert.True(match.Started);
        for (var category = 0; category < Round.Categories.Length; category++)
        {
            Assert.Equal("Player 1", match.CurrentPlayer);
            Score(match, category, 4);
            Assert.Equal("Player 2", match.CurrentPlayer);
            Score(match, category, category == 0 ? 6 : 4);
        }
        Assert.True(match.Finished);
        Assert.Equal("Player 1, 32 points. Player 2, 34 points", match.Standings);
        Assert.Equal("Player 2 wins with 34 points.", match.Result());
    }

    [Fact]
    public void FinishedCardsAreSkippedAndEqualTotalsTie()
    {
        // Player 2's card is filled on their first turn and is skipped from then on. From player 3
        // play passes to player 1, and from player 1 to player 3. Once every card holds 2 points
        // in each of the eight categories, the equal totals of 16 give a tie that names all three
        // players.
        var match = new Match(3);
        void Fill()
        {
            for (var category = 0; category < Round.Categories.Length; category++) { match.Current.Roll(); match.Current.Record(category, 2); }
        }
        match.Advance();
        Fill();
        match.Advance();
        match.Advance();
        Assert.Equal("Player 1", match.CurrentPlayer);
        match.Advance();
        Assert.Equal("Player 3", match.CurrentPlayer);
        Fill();
        match.Advance();
        Fill();
        Assert.True(match.Finished);
        Assert.Equal("Tie between Player 1 and Player 2 and Player 3 at 16 points.", match.Result());
    }
}
