using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace CydeNor.Social;

/// <summary>
/// A module started by the lobby gets --messages-host=NAME; Ctrl+Shift+M in any of its windows
/// then sets the lobby's named event NAME, and the lobby opens players and messages on the
/// Messages tab. Without the argument nothing is registered.
/// </summary>
public static class ModuleMessagesShortcut
{
    public const string Argument = "--messages-host=";

    public static void Register(string[] args)
    {
        string? name = args.LastOrDefault(arg => arg.StartsWith(Argument, StringComparison.OrdinalIgnoreCase))?[Argument.Length..];
        if (string.IsNullOrEmpty(name)) return;
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Key != Key.M || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
            e.Handled = true;
            // The lobby may have closed since the module started; then there is nothing to wake.
            // The module is in front, so it lets the lobby take the foreground before waking it.
            if (EventWaitHandle.TryOpenExisting(name, out var host)) using (host) { AllowSetForegroundWindow(AnyProcess); host.Set(); }
        }));
    }

    // ASFW_ANY: any process may set the foreground window.
    private const int AnyProcess = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
