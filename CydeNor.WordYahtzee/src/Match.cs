using System;
using System.Linq;

namespace CydeNor.WordYahtzee;

/// <summary>A local game: one Round card per player, played in turn until every card is full.</summary>
internal sealed class Match
{
    private readonly Round[] cards;
    private int turn;

    public Match(int players) => cards = Enumerable.Range(0, players).Select(_ => new Round()).ToArray();

    /// <summary>The card of the player whose turn it is.</summary>
    public Round Current => cards[turn];
    public bool IsGroup => cards.Length > 1;
    public string CurrentPlayer => Name(turn);
    public bool Finished => cards.All(card => card.Finished);
    /// <summary>Once any die has been rolled or any score recorded.</summary>
    public bool Started => cards.Any(card => card.Rolls > 0 || card.Scores.Any(score => score is not null));
    public string Standings => string.Join(". ", cards.Select((card, index) => $"{Name(index)}, {card.Total} points"));

    /// <summary>Passes the turn to the next player whose card still has open categories.</summary>
    public void Advance()
    {
        for (int step = 1; step <= cards.Length; step++)
        {
            int next = (turn + step) % cards.Length;
            if (!cards[next].Finished) { turn = next; return; }
        }
    }

    public string Result()
    {
        int best = cards.Max(card => card.Total);
        var winners = Enumerable.Range(0, cards.Length).Where(index => cards[index].Total == best).Select(Name).ToArray();
        return winners.Length == 1 ? $"{winners[0]} wins with {best} points." : $"Tie between {string.Join(" and ", winners)} at {best} points.";
    }

    private static string Name(int index) => $"Player {index + 1}";
}
