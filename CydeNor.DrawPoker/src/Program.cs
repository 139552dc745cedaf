/*
 * Parses "--key=value" arguments, and without table and handoff shows a message and returns 2;
 * otherwise it runs a WPF application on a table window, in observe mode when observe was passed.
 */
namespace CydeNor.DrawPoker;
using System.Windows;
using CydeNor.Social;
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var values = Parse(args);
        if (!values.TryGetValue("table", out var tableId) || !values.TryGetValue("handoff", out var handoff)) { MessageBox.Show("CydeNor must open Draw Poker from its lobby.", "Draw Poker"); return 2; }
        ModuleMessagesShortcut.Register(args);
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run(new DrawPokerTableWindow(tableId, handoff, values.ContainsKey("observe")));
        return 0;
    }
    private static Dictionary<string, string> Parse(IEnumerable<string> args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var arg in args)
        {
            if (!arg.StartsWith("--")) continue;
            // Splitting into at most two parts keeps later '=' signs in the value, so
            // "--handoff=a=b" gives handoff the value "a=b".
            var parts = arg[2..].Split('=', 2);
            // A bare flag such as "--observe" is stored as "true", and a repeated key keeps its
            // last value.
            result[parts[0]] = parts.Length == 2 ? parts[1] : "true";
        }
        return result;
    }
}
