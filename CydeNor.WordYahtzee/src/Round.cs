/*
 * Models one player's seven letter dice, hold flags, three rolls per turn and eight-category
 * scorecard. Callers roll, set Held directly, check a word with CanSpell or Points, and then call
 * Record, which fills a category and resets the dice for the next turn.
 */
using System;
using System.Linq;

namespace CydeNor.WordYahtzee;

/// <summary>Rules for one Word Yahtzee turn and scorecard.</summary>
internal sealed class Round
{
    private static readonly string[] Faces = ["AAEIOU", "AEEIOU", "RSTLNE", "DGHNRS", "BCMPTL", "FGHKWY", "JQVXZU"];
    public static readonly string[] Categories = ["3 letters", "4 letters", "5 letters", "6 letters", "7 letters", "Two vowels", "Rare letter", "Any word"];

    public char[] Letters { get; } = new char[Faces.Length];
    public bool[] Held { get; } = new bool[Faces.Length];
    public int?[] Scores { get; } = new int?[Categories.Length];

    public int Rolls { get; private set; }
    public int Total => Scores.Sum(score => score ?? 0);
    public bool Finished => Scores.All(score => score is not null);

    public void Roll()
    {
        // This is a no-op once the card is full, after three rolls, or while every die is held.
        if (Finished || Rolls >= 3 || Held.All(value => value)) return;
        for (int index = 0; index < Faces.Length; index++)
            if (!Held[index]) Letters[index] = Faces[index][Random.Shared.Next(6)];
        Rolls++;
    }

    public bool CanSpell(string word)
    {
        if (Rolls == 0 || word.Length is < 3 or > 7) return false;
        var available = Letters.ToList();
        // Each letter removes one matching die from a copy of the letters, so with a single E
        // rolled, "TREE" fails.
        return word.All(available.Remove);
    }

    public int? Points(int category, string word)
    {
        if (!CanSpell(word)) return null;
        bool valid = category switch
        {
            <= 4 => word.Length == category + 3,
            5 => word.Count(letter => "AEIOU".Contains(letter)) >= 2,
            6 => word.Any(letter => "JQXZ".Contains(letter)),
            _ => true
        };
        // Indexes 0 to 4 need a length of index plus 3. Any word (7) scores one point per letter
        // and the others score two, so QUIZ as Rare letter scores 8.
        return valid ? word.Length * (category == 7 ? 1 : 2) : null;
    }

    public void Record(int category, int points)
    {
        // The call is ignored before the first roll or for a filled category, and the turn is left
        // unchanged.
        if (Rolls == 0 || Scores[category] is not null) return;
        Scores[category] = points;
        Rolls = 0;
        Array.Clear(Held);
        Array.Clear(Letters);
    }
}
