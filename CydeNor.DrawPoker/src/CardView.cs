namespace CydeNor.DrawPoker;

/// <summary>
/// One card of the hand as the list shows it. The window refreshes the list itself after
/// SelectedForDiscard changes, so no change notification is raised.
/// </summary>
public sealed class CardView(int slot, string altText, string rank, string suit)
{
    public int Slot { get; } = slot;

    public bool SelectedForDiscard { get; set; }

    /// <summary>The server's text for the card, or its rank and suit when it sent none.</summary>
    public string Description { get; } = altText.Length > 0 ? altText : $"{rank} of {suit}";

    /// <summary>What a screen reader hears: the card, its slot and whether it is picked for discard.</summary>
    public string AccessibleDescription =>
        $"Card {Slot}, {Description}{(SelectedForDiscard ? ", selected for discard" : "")}";
}
