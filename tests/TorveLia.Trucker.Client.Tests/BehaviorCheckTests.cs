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
    }
}
