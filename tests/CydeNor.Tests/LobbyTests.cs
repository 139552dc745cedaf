/*
 * Tests posting a support ticket, the cues computed between two social notification snapshots, and
 * the stored presence preference. Requests go through FakeHandler, so a test can check both the
 * JSON sent and how the canned reply is read. The preference test points XDG_DATA_HOME at an empty
 * temporary folder only for its first save and then restores it.
 */
using System.Net;
using CydeNor.Social;

namespace CydeNor.Tests;

public class LobbyTests
{
    [Fact]
    public async Task SupportTicketIsPostedAndItsReplyRead()
    {
        // A 200 reply with ok true and a report id is read into a SupportResult. The single
        // request must be a POST to the tickets route, with a camelCase body in exactly this field
        // order.
        var handler = new FakeHandler(HttpStatusCode.OK, """{"ok":true,"report":{"id":"T-42"},"reason":null}""");
        var client = new TwilightApiClient(FakeHandler.Client(handler), "ann@example.com");
        var result = await client.SubmitSupportAsync("fairway", "bug", "The ball stays on the tee.", new SupportScreenshot { FileName = "a.png", ContentType = "image/png", Base64 = "AA==" }, "1.0.0");
        Assert.Equal(new SupportResult(true, new SupportReport("T-42"), null), result);
        var (method, path, body) = Assert.Single(handler.Requests);
        Assert.Equal((HttpMethod.Post, "/api/support/tickets"), (method, path));
        Assert.Equal("""{"game":"fairway","topicType":"bug","details":"The ball stays on the tee.","screenshot":{"fileName":"a.png","contentType":"image/png","base64":"AA=="},"version":"1.0.0"}""", body);
        // A 429 reply is still read: ok false, no report, and the server's reason passed through.
        var refused = await new TwilightApiClient(FakeHandler.Client(new FakeHandler(HttpStatusCode.TooManyRequests, """{"ok":false,"reason":"Too many tickets today."}""")), "").SubmitSupportAsync("lobby", "bug", "details here", null, "1");
        Assert.Equal((false, null, "Too many tickets today."), (refused.Ok, refused.Report, refused.Reason));
    }

    /// <summary>
    /// Builds a snapshot in which each online favorite's id also serves as its display name.
    /// </summary>
    private static SocialNotificationSnapshot Snapshot(bool message, params string[] online) =>
        new(1, message, online.Select(id => new FavoritePresence(id, id)).ToArray());

    [Fact]
    public void CuesCompareEachCheckWithTheOneBefore()
    {
        var before = Snapshot(false, "ann", "bo");
        // With no earlier snapshot only the first flag is set. A change in which favorites are
        // online sets the second and third flags, but only when the last argument is true. The
        // same set listed in another order sets nothing.
        Assert.Equal((true, false, false), Snapshot(true, "cy").CuesSince(null, true));
        Assert.Equal((false, true, true), Snapshot(false, "bo", "cy").CuesSince(before, true));
        Assert.Equal((false, false, false), Snapshot(false, "bo", "ann").CuesSince(before, true));
        Assert.Equal((true, false, false), Snapshot(true, "cy").CuesSince(before, false));
    }

    [Fact]
    public void PresencePreferenceTurnsOnAndOff()
    {
        var account = Guid.NewGuid().ToString("N");
        // The old value is kept so the finally block can restore it even if the save throws.
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Off before any save: on a first start the preferences folder does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), account)).FullName);
        try { SocialSounds.SavePresencePreference(account, false); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome); }
        // The false save went to the temporary folder, so this read under the restored variable is
        // the first-start case. Each later save is read back at once.
        Assert.False(SocialSounds.PresenceEnabled(account));
        SocialSounds.SavePresencePreference(account, true);
        Assert.True(SocialSounds.PresenceEnabled(account));
        SocialSounds.SavePresencePreference(account, false);
        Assert.False(SocialSounds.PresenceEnabled(account));
    }
}
