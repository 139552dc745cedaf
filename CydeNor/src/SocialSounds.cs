/*
 * Stores a per-account on/off presence-sound preference as the existence of a marker file, and
 * plays notification WAV cues away from the caller's thread. The marker's name is the hex SHA-256
 * of the account id under local application data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CydeNor;

internal static class SocialSounds
{
    /// <summary>
    /// Hashing gives a fixed-length hex name, so any account id, even one with characters not
    /// allowed in paths, maps to one file.
    /// </summary>
    private static string PreferencePath(string accountId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CydeNor", "sound-preferences",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountId))) + ".presence");
    /// <summary>
    /// Only existence is checked; the "v1" contents are never read.
    /// </summary>
    public static bool PresenceEnabled(string accountId) => File.Exists(PreferencePath(accountId));
    public static void SavePresencePreference(string accountId, bool enabled)
    {
        var path = PreferencePath(accountId);
        // The folder is created first because WriteAllText fails if it is missing.
        if (enabled) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "v1"); }
        else if (File.Exists(path)) File.Delete(path);
    }

    public static void Play(bool message, bool signedIn, bool signedOut)
    {
        if (!message && !signedIn && !signedOut) return;
        // PlaySync inside one task plays the cues in turn, so message, sign-in and sign-out never
        // overlap.
        Task.Run(() =>
        {
            if (message) PlayCue("direct-message.wav");
            if (signedIn) PlayCue("favorite-sign-in.wav");
            if (signedOut) PlayCue("favorite-sign-out.wav");
        });
    }

    private static void PlayCue(string file)
    {
        try { using var player = new System.Media.SoundPlayer(Path.Combine(AppContext.BaseDirectory, "Sounds", file)); player.PlaySync(); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException) { }
    }
}
