using System.Net.Http.Json;

namespace CydeNor.Social;

/// <summary>A player as the social service lists them; State is favorite, received, sent, blocked or null.</summary>
public sealed record SocialPlayer(string AccountId, string DisplayName, string? State = null)
{
    /// <summary>The text the social lists show and a screen reader reads.</summary>
    public override string ToString() => State switch
    {
        "favorite" => $"{DisplayName}, favorite",
        "received" => $"{DisplayName}, sent you a Favorites request",
        "sent" => $"{DisplayName}, Favorites request sent",
        "blocked" => $"{DisplayName}, blocked",
        _ => DisplayName
    };
}

public sealed record DirectMessage(string Id, string SenderId, long SentMs, string Body);

/// <summary>One page of a conversation, newest first.</summary>
public sealed record MessagePage(DirectMessage[] Messages, bool HasMore);

/// <summary>The social service's routes, under the HttpClient's base address and bearer token.</summary>
public sealed class SocialApi(HttpClient http)
{
    private const string Route = "api/social";
    private sealed record Problem(string? Message);

    public Task<SocialPlayer[]> RelationshipsAsync() => Get<SocialPlayer[]>($"{Route}/relationships");
    public Task<SocialPlayer[]> OnlineAsync() => Get<SocialPlayer[]>($"{Route}/online");
    public Task<SocialPlayer[]> ConversationsAsync() => Get<SocialPlayer[]>($"{Route}/conversations");

    /// <summary>What changed since the last check, for the lobby's social sounds.</summary>
    internal Task<SocialNotificationSnapshot> NotificationsAsync(long sinceMs) => Get<SocialNotificationSnapshot>($"{Route}/notifications?since={sinceMs}");

    public async Task ChangeAsync(string accountId, string action) =>
        (await Read(await http.PostAsJsonAsync($"{Route}/relationships/{Uri.EscapeDataString(accountId)}", new { action }))).Dispose();

    /// <summary>The newest page, or with before the page of messages older than it.</summary>
    public Task<MessagePage> MessagesAsync(string accountId, DirectMessage? before) =>
        Get<MessagePage>($"{Route}/messages/{Uri.EscapeDataString(accountId)}" + (before is null ? "" : $"?before={Uri.EscapeDataString(before.Id)}"));

    public async Task SendAsync(string accountId, string body) =>
        (await Read(await http.PostAsJsonAsync($"{Route}/messages/{Uri.EscapeDataString(accountId)}", new { body }))).Dispose();

    /// <summary>Erases one message, or with no message id the whole conversation, from the viewer's history.</summary>
    public async Task ClearAsync(string accountId, string? messageId) =>
        (await Read(await http.DeleteAsync($"{Route}/messages/{Uri.EscapeDataString(accountId)}" + (messageId is null ? "" : $"?message={Uri.EscapeDataString(messageId)}")))).Dispose();

    private async Task<T> Get<T>(string path)
    {
        using var response = await Read(await http.GetAsync(path));
        return await response.Content.ReadFromJsonAsync<T>() ?? throw new InvalidOperationException("The social service returned no data.");
    }

    /// <summary>A refused request throws with the server's message, or with its status code when it sent none.</summary>
    private static async Task<HttpResponseMessage> Read(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var problem = response.Content.Headers.ContentType?.MediaType == "application/json" ? await response.Content.ReadFromJsonAsync<Problem>() : null;
            throw new InvalidOperationException(problem?.Message ?? $"Players and messages are unavailable ({(int)response.StatusCode}).");
        }
    }
}
