namespace TorveLia.Trucker.Client;

using System.Media;

/// <summary>
/// Plays the packaged WAV cues from memory on a background thread with the client volume applied.
/// A new sound replaces the one still playing; faults are counted, never thrown.
/// </summary>
internal sealed class NativeSoundPlayer : IDisposable
{
    private readonly object gate = new();
    private SoundPlayer? current;
    private int generation;
    private int faults;
    private bool disposed;

    public int PlaybackFaultCount => faults;

    public static string? SoundFileForKind(string kind) => kind switch
    {
        "dispatch" => "trip-start.wav",
        "delivery" => "delivery.wav",
        "citation" => "citation.wav",
        "repairStart" => "rep-start.wav",
        "waitStart" => "wait-start.wav",
        "waitEnd" => "wait-end.wav",
        "spend" => "spend.wav",
        "warning" => "warning.wav",
        "reward" => "reward.wav",
        "company" => "company.wav",
        "general" => "general.wav",
        "chatCompany" => "chat-company.wav",
        "chatPublic" => "chat-public.wav",
        _ => null
    };

    /// <summary>
    /// Scales the 16-bit samples after the canonical 44-byte header; at 100 percent the data comes
    /// back unchanged.
    /// </summary>
    public static byte[] ApplyVolume(byte[] wav, int volume)
    {
        var result = (byte[])wav.Clone();
        if (volume >= 100) return result;
        var scale = Math.Max(0, volume) / 100.0;
        for (var index = 44; index + 1 < result.Length; index += 2)
        {
            var sample = (short)Math.Round(BitConverter.ToInt16(result, index) * scale);
            result[index] = (byte)sample;
            result[index + 1] = (byte)(sample >> 8);
        }
        return result;
    }

    public void Play(string kind, int volume) => PlaySequence(volume, kind);

    /// <summary>Plays the kinds one after another, replacing whatever still plays.</summary>
    public void PlaySequence(int volume, params string[] kinds)
    {
        int ticket;
        lock (gate)
        {
            if (disposed) return;
            ticket = ++generation;
            current?.Stop();
        }
        new Thread(() => PlayAll(ticket, volume, kinds)) { IsBackground = true }.Start();
    }

    private void PlayAll(int ticket, int volume, string[] kinds)
    {
        try
        {
            foreach (var kind in kinds)
            {
                if (SoundFileForKind(kind) is not { } file) continue;
                var data = ApplyVolume(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sounds", file)), volume);
                using var player = new SoundPlayer(new MemoryStream(data));
                lock (gate)
                {
                    // A later sound or shutdown has taken over; this one stops here.
                    if (disposed || ticket != generation) return;
                    current = player;
                }
                player.PlaySync();
                lock (gate) if (current == player) current = null;
            }
        }
        catch (Exception)
        {
            Interlocked.Increment(ref faults);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            generation++;
            current?.Stop();
        }
    }
}
