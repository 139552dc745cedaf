/*
 * Passes a session token and an optional messages host between processes of the same Windows user
 * through small files encrypted with ProtectedData in current-user scope plus fixed entropy. A
 * launcher either writes a temporary file and names it in a --session-handoff= argument, or stores
 * it at a fixed pending path for an instance that is already running. The receiver reads it
 * through ConsumeLaunchArgument or ConsumeForExistingInstance. Each read deletes the file
 * afterwards and yields the token only if it decrypts, parses, is not blank and is not past its
 * two-minute expiry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorveLia.Trucker.Client;

internal static class UnifiedSessionHandoff
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TK Games module session handoff v1");
    private static readonly string PendingPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeNor", "trucker-pending-session.bin");
    public static string? ConsumeLaunchArgument(IEnumerable<string> args)
    {
        var argument = args.FirstOrDefault(arg => arg.StartsWith("--session-handoff=", StringComparison.OrdinalIgnoreCase));
        // Surrounding quotes are trimmed from the path, and the messages host is thrown away on
        // this path.
        return argument is null ? null : ConsumeFile(argument["--session-handoff=".Length..].Trim('"'), out _);
    }

    /// <summary>
    /// The launcher's side of ConsumeLaunchArgument: writes the token to a new file and returns the
    /// argument that names it.
    /// </summary>
    public static string WriteLaunchArgument(string token, string? messagesHost)
    {
        // A new GUID makes each launch file name unique.
        var path = Path.Combine(Path.GetTempPath(), $"cydenor-handoff-{Guid.NewGuid():N}.bin");
        WriteFile(path, token, messagesHost);
        return "--session-handoff=" + path;
    }

    public static void StoreForExistingInstance(string token, string? messagesHost)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
        WriteFile(PendingPath, token, messagesHost);
    }

    public static string? ConsumeForExistingInstance(out string? messagesHost) => ConsumeFile(PendingPath, out messagesHost);

    private static void WriteFile(string path, string token, string? messagesHost)
    {
        // The expiry is set two minutes after writing.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new SessionHandoff(token, DateTimeOffset.UtcNow.AddMinutes(2), messagesHost));
        File.WriteAllBytes(path, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
    }

    private static string? ConsumeFile(string path, out string? messagesHost)
    {
        messagesHost = null;
        try
        {
            if (!File.Exists(path)) return null;
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            var handoff = JsonSerializer.Deserialize<SessionHandoff>(Encoding.UTF8.GetString(decrypted));
            messagesHost = handoff?.MessagesHost;
            // An expired or blank token returns null, but messagesHost is still set from the file.
            return handoff is not null && handoff.ExpiresAt >= DateTimeOffset.UtcNow && !string.IsNullOrWhiteSpace(handoff.Token)
                ? handoff.Token
                : null;
        }
        catch (Exception e) when (e is CryptographicException or IOException or JsonException) { return null; }
        finally
        {
            // The file is deleted even after a failure or expiry, so each handoff can be read only
            // once.
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
        }
    }

    private sealed record SessionHandoff(string Token, DateTimeOffset ExpiresAt, string? MessagesHost = null);
}
