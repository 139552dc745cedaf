using System.Net.Http.Json;

namespace CydeNor;

public sealed class SupportScreenshot
{
    public string FileName { get; init; } = "";
    public string ContentType { get; init; } = "";
    public string Base64 { get; init; } = "";
}

public sealed record SupportReport(string Id);

/// <summary>The service's answer to a ticket: Ok with the report it filed, or the reason it refused.</summary>
public sealed record SupportResult(bool Ok, SupportReport? Report, string? Reason);

/// <summary>The signed-in account's client of the support service.</summary>
public sealed class TwilightApiClient(HttpClient http, string emailAddress)
{
    public string EmailAddress { get; } = emailAddress;

    public async Task<SupportResult> SubmitSupportAsync(string game, string topicType, string details, SupportScreenshot? screenshot, string version)
    {
        using var response = await http.PostAsJsonAsync("api/support/tickets", new { game, topicType, details, screenshot, version });
        // A refusal that carries no JSON reply keeps only its status code as the reason.
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
            return new SupportResult(false, null, $"Support is unavailable ({(int)response.StatusCode}).");
        return await response.Content.ReadFromJsonAsync<SupportResult>() ?? new SupportResult(false, null, null);
    }
}
