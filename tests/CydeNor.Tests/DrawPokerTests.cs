/*
 * Checks a card view's spoken text: slot number, rank and suit, a discard note once selected, and
 * a non-empty description used as given.
 */
using CydeNor.DrawPoker;

namespace CydeNor.Tests;

public class DrawPokerTests
{
    [Fact]
    public void CardNamesItsSlotAndDiscardChoice()
    {
        var card = new CardView(3, "", "Queen", "hearts");
        Assert.Equal("Card 3, Queen of hearts", card.AccessibleDescription);
        card.SelectedForDiscard = true;
        Assert.Equal("Card 3, Queen of hearts, selected for discard", card.AccessibleDescription);
        Assert.Equal("Ace of spades", new CardView(1, "Ace of spades", "A", "S").Description);
    }
}
