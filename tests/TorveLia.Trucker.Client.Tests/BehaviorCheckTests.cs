using TorveLia.Trucker.Client;

namespace TorveLia.Trucker.Client.Tests;

public class BehaviorCheckTests
{
    [Fact]
    public void EveryBehaviorCheckPasses()
    {
        var result = NativeBehaviorAudit.Run();
        var report = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "native-client-behavior-check.txt"));
        Assert.True(result == 0, report);
        Assert.Contains("PASS", report);
        // With no notification area an explicit Exit closes the window, never hides it.
        Assert.False(TruckerForm.ShouldHideOnUserClose(supportsBackgroundTray: false, exitRequested: true, System.Windows.Forms.CloseReason.UserClosing));
    }
}
