/*
 * Display item for one table action, either plain text or a card described by rank, suit symbol,
 * colour and trump flag. Action carries the JSON payload for the action, and ToString returns
 * Label for controls that show an item's text.
 */
using System.Text.Json;
using System.Windows.Media;

namespace CydeNor.Euchre;

public sealed class TableActionItem
{
    public string Label { get; init; } = "";
    public string Rank { get; init; } = "";
    public string SuitSymbol { get; init; } = "";
    public Brush Foreground { get; init; } = Brushes.Black;
    public bool IsCard { get; init; }
    public bool IsTrump { get; init; }
    public JsonElement? Action { get; init; }

    public override string ToString() => Label;
}
