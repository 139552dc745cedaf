/*
 * Exposes TrackBar's protected accessibility notification so callers can announce value changes to
 * screen readers.
 */
namespace TorveLia.Trucker.Client;

using System.Windows.Forms;

internal sealed class NativePercentageTrackBar : TrackBar
{
    internal void NotifyAccessibilityValueChange()
    {
        AccessibilityNotifyClients(
            AccessibleEvents.ValueChange,
            -1);
    }
}
