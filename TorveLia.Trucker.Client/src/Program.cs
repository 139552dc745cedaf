namespace TorveLia.Trucker.Client;

internal static class Program
{
    /// <summary>Runs the offline behavior check and exits with its result: 0 when every check passes.</summary>
    [STAThread]
    private static int Main() => NativeBehaviorAudit.Run();
}
