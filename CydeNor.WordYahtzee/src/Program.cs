using System;
using System.Windows;

namespace CydeNor.WordYahtzee;

/// <summary>The host that selects either a local Word Yahtzee table or a server table.</summary>
public static class Program
{
    /// <summary>Lets the player choose local or online play and opens the game window.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The launch argument is read before any window opens; without it online play is refused
        // below.
        string? handoff = TorveLia.Trucker.Client.UnifiedSessionHandoff.ConsumeLaunchArgument(args);
        CydeNor.Social.ModuleMessagesShortcut.Register(args);
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var menu = new ModeWindow();
        if (menu.ShowDialog() != true) { app.Shutdown(); return; }
        // Online play needs the handoff, so the null check here is what makes the later handoff!
        // hold.
        if (menu.Online && handoff is null)
        {
            MessageBox.Show("Open Word Yahtzee from the signed-in CydeNor library to play online.", "Word Yahtzee");
            app.Shutdown();
            return;
        }
        Window first = menu.Online ? new OnlineWindow(handoff!) : new WordWindow();
        app.MainWindow = first;
        // Shutdown waits for an explicit call until the game window exists, so closing the mode
        // dialog does not end the app early.
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(first);
    }
}
