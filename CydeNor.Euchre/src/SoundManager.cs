/*
 * Plays sound files for named game events through one shared MediaPlayer, with mute and
 * per-category volume kept in a JSON file under local application data. Each event id maps to a
 * file in the Sounds folder and a category. The category chooses the volume. Changes to mute or
 * volume are saved at once. Load and save failures fall back to defaults or are ignored.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media;

namespace CydeNor.Euchre;

internal sealed class SoundManager : IDisposable
{
    private readonly string settingsPath;
    private readonly MediaPlayer player = new();
    private Settings settings;

    public bool Muted => settings.Muted;
    /// <summary>
    /// Example: a stored Game volume of 0.8 reports 80.
    /// </summary>
    public int GameVolumePercent => (int)Math.Round(Volume(SoundCategory.Game) * 100);

    public SoundManager()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CydeNor");
        settingsPath = Path.Combine(folder, "sound-settings.json");
        settings = Load(settingsPath);
    }

    public void Play(string eventId)
    {
        if (settings.Muted)
            return;
        // This event uses the system beep, so it ignores the file lookup and the category volume.
        if (eventId == "trump-card")
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }

        // Unknown ids yield the default tuple with a null file name, which the check below turns
        // into no sound.
        var (fileName, category) = eventId switch
        {
            "player-joined" => ("warning.wav", SoundCategory.Notification),
            "chat-message" => ("warning.wav", SoundCategory.Notification),
            "your-turn" => ("turn-auction-bell.wav", SoundCategory.Notification),
            "deal" => ("card-shuffle-first.mp3", SoundCategory.Game),
            "card-played" => ("card.wav", SoundCategory.Game),
            "pass" => ("pass.wav", SoundCategory.Game),
            "trump-ordered" => ("bid.mp3", SoundCategory.Game),
            "trick-won" => ("trick.wav", SoundCategory.Game),
            "game-over" => ("trick.wav", SoundCategory.Notification),
            "pause-resume" => ("warning.wav", SoundCategory.Interface),
            "error" => ("warning.wav", SoundCategory.Interface),
            _ => default
        };

        if (string.IsNullOrWhiteSpace(fileName))
            return;
        // A missing file is skipped silently.
        var path = Path.Combine(AppContext.BaseDirectory, "Sounds", fileName);
        if (!File.Exists(path))
            return;

        try
        {
            // Because one player is shared, starting a sound cuts off any sound still playing.
            player.Stop();
            player.Close();
            player.Volume = Volume(category);
            player.Open(new Uri(path, UriKind.Absolute));
            player.Play();
        }
        catch
        {
            // Sound playback must never affect gameplay.
        }
    }

    public void ToggleMute()
    {
        settings.Muted = !settings.Muted;
        if (settings.Muted)
            player.Stop();
        Save();
    }

    public void ChangeGameVolume(double amount)
    {
        // Changes both Game and Notification volume and leaves Interface alone. For example, with
        // +0.2, Game goes from 0.8 to 1.0 and Notification goes from 0.9 to 1.1, which is clamped
        // to 1.
        settings.Volumes[SoundCategory.Game] = Math.Clamp(Volume(SoundCategory.Game) + amount, 0, 1);
        settings.Volumes[SoundCategory.Notification] = Math.Clamp(Volume(SoundCategory.Notification) + amount, 0, 1);
        Save();
    }

    /// <summary>
    /// A category missing from the file plays at 0.8, and stored values outside 0 to 1 are clamped.
    /// </summary>
    private double Volume(SoundCategory category) =>
        settings.Volumes.TryGetValue(category, out var volume) ? Math.Clamp(volume, 0, 1) : 0.8;

    /// <summary>
    /// A missing or unreadable file, or JSON "null", yields the defaults.
    /// </summary>
    private static Settings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
        }
        catch
        {
            return new Settings();
        }
    }

    private void Save()
    {
        try
        {
            // Creates the CydeNor folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings));
        }
        catch
        {
            // Playback can still continue in the current process.
        }
    }

    public void Dispose()
    {
        player.Stop();
        player.Close();
    }

    private sealed class Settings
    {
        public bool Muted { get; set; }
        public Dictionary<SoundCategory, double> Volumes { get; set; } = new()
        {
            [SoundCategory.Interface] = 0.75,
            [SoundCategory.Game] = 0.80,
            [SoundCategory.Notification] = 0.90
        };
    }
}

internal enum SoundCategory
{
    Interface,
    Game,
    Notification
}
