/*
 * Entry point that reads "--key=value" arguments and refuses to start unless both a table id and a
 * handoff path are given. Otherwise it registers the messages shortcut and runs the table window
 * until it closes. The presence of "--observe" makes the window run as an observer.
 */
using System.Windows;

namespace CydeNor.Euchre;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var options = ParseArguments(args);
        // Without both values the process shows a message and exits with code 2 before any WPF
        // application is created.
        if (!options.TryGetValue("table", out var tableId) ||
            !options.TryGetValue("handoff", out var handoffPath))
        {
            MessageBox.Show("CydeNor must open Euchre from its lobby.", "Euchre");
            return 2;
        }

        CydeNor.Social.ModuleMessagesShortcut.Register(args);
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        application.Run(new EuchreTableWindow(tableId, handoffPath, options.ContainsKey("observe")));
        return 0;
    }

    private static Dictionary<string, string> ParseArguments(IEnumerable<string> args)
    {
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var argument in args)
        {
            if (!argument.StartsWith("--", StringComparison.Ordinal))
                continue;

            // Splitting at most in two keeps later '=' characters in the value. For example,
            // "--handoff=a=b" gives key "handoff" and value "a=b", and "--observe" gives "true".
            // Keys ignore case, a repeated key keeps its last value, and arguments without "--"
            // are skipped.
            var keyValue = argument[2..].Split('=', 2);
            parsed[keyValue[0]] = keyValue.Length == 2 ? keyValue[1] : "true";
        }

        return parsed;
    }
}
