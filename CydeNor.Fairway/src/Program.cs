/*
 * With --audit, runs the engine audit and exits; with --balance-report=path, writes the
 * BalanceReport(500) text to that path and exits; otherwise runs the WPF window until it closes.
 */
using System.IO;

namespace CydeNor.Fairway;

public static class Program
{
    /// <summary>
    /// WPF needs its UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--audit", StringComparer.OrdinalIgnoreCase))
        {
            // CI-friendly deterministic engine/data check.
            GolfEngineAudit.Run();
            return 0;
        }
        string? reportArg = args.FirstOrDefault(value => value.StartsWith("--balance-report=",
            StringComparison.OrdinalIgnoreCase));
        // Splitting at the first '=' keeps any later '=' as part of the path.
        if (reportArg is not null)
        {
            // Explicit command-line generation only; the app never writes this
            // artifact implicitly unless requested.
            File.WriteAllText(reportArg.Split('=', 2)[1], GolfEngineAudit.BalanceReport(500));
            return 0;
        }
        CydeNor.Social.ModuleMessagesShortcut.Register(args);
        var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
        application.Run(new FairwayWindow());
        return 0;
    }
}
