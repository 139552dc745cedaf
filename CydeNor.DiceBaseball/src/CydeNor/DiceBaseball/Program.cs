/*
 * Reads a session handoff from the launch arguments, asks in a modal dialog whether to play online
 * or in practice, and then runs the chosen window as the main window.
 */
using System;
using System.Windows;
using TorveLia.Trucker.Client;

namespace CydeNor.DiceBaseball;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var handoff = UnifiedSessionHandoff.ConsumeLaunchArgument(args);
        // Explicit shutdown keeps the application alive when the mode dialog closes, until the
        // main window takes over.
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var mode = new ModeWindow(handoff, args);
        if (mode.ShowDialog() != true) { application.Shutdown(); return; }
        Window mainWindow = mode.Online ? new OnlineWindow(handoff, mode.Server) : new PracticeWindow();
        application.MainWindow = mainWindow;
        application.ShutdownMode = ShutdownMode.OnMainWindowClose;
        application.Run(mainWindow);
    }
}
