/*
 * Generates golf sound effects as 16-bit PCM WAV bytes and plays them through SoundPlayer. Each
 * sound is either synthesized at 22,050 Hz from seeded noise and sine layers or read from an
 * optional WAV file in a Sounds folder. Rebuild fills a dictionary with seven pre-loaded players
 * per event, one for each stereo pan step from -3 to 3. Play picks the step nearest the requested
 * pan and builds the whole set on first use. Volume is baked into the samples, so changing Volume
 * rebuilds every player. PlayShotAsync sequences the impact, landing and roll sounds with delays
 * taken from the shot.
 */
using System.IO;
using System.Media;

namespace CydeNor.Fairway;

/// <summary>
/// Lazily creates reusable procedural PCM players, with mixer settings applied
/// during preparation so impacts remain immediate.
/// </summary>
public sealed class ProceduralSoundManager : IDisposable
{
    /// <summary>
    /// Keys are an event name plus a pan step, such as "iron-impact|-2", and matching ignores case.
    /// The dictionary owns every player, and Rebuild and Dispose dispose them.
    /// </summary>
    private readonly Dictionary<string, SoundPlayer> players = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Volume is written into the generated samples rather than applied at playback, so a new level
    /// only takes effect through Rebuild.
    /// </summary>
    private double volume = .7;

    public bool Enabled { get; set; } = true;
    public bool StereoPanning { get; set; } = true;
    /// <summary>
    /// PlayGuideEvent turns each display name into an event key by lowercasing it and replacing
    /// spaces with hyphens, so "Cup rattle" becomes "cup-rattle".
    /// </summary>
    public static IReadOnlyList<string> GuideEvents { get; } =
    [
        "Driver impact", "Wood impact", "Iron impact", "Wedge impact", "Putter impact",
        "Fairway landing", "Rough landing", "Sand landing", "Green landing",
        "Tree impact", "Water splash", "Ball rolling", "Cup rattle"
    ];

    public double Volume
    {
        get => volume;
        set
        {
            // Out-of-range values are clamped to 0..1, and the rebuild regenerates every waveform
            // at the new level; at 0 the dictionary is left empty.
            volume = Math.Clamp(value, 0, 1);
            Rebuild();
        }
    }

    /// <summary>
    /// Club names not listed fall back to the iron sound.
    /// </summary>
    public string ImpactEvent(GolfClub club) => club.Name switch
    {
        "Driver" => "driver-impact",
        "3 wood" => "wood-impact",
        "5 iron" or "7 iron" or "9 iron" => "iron-impact",
        "Pitching wedge" or "Sand wedge" => "wedge-impact",
        "Putter" => "putter-impact",
        _ => "iron-impact"
    };

    /// <summary>
    /// Synchronizes sound with the visible flight and final surface rather than
    /// assuming every shot should finish with a landing noise.
    /// </summary>
    public async Task PlayShotAsync(GolfClub club, ShotResult result,
        string landingEvent = "fairway-landing", int aimDegrees = 0,
        CancellationToken token = default)
    {
        if (!Enabled || volume <= 0) return;
        // Aim maps to pan at 30 degrees per full side: 15 degrees gives 0.5, and 45 degrees is
        // clamped to 1.
        Play(ImpactEvent(club), Math.Clamp(aimDegrees / 30d, -1, 1));
        // The landing is timed at 5 ms per yard of carry, held between 180 and 900 ms: 100 yards
        // waits 500 ms, 20 yards waits 180 ms and 250 yards waits 900 ms.
        int delay = Math.Clamp(result.CarryYards * 5, 180, 900);
        // Cancelling ends the sequence quietly instead of throwing to the caller.
        try { await Task.Delay(delay, token); }
        catch (OperationCanceledException) { return; }
        // Enabled is checked again because it can change during the wait.
        if (!Enabled) return;
        // Lateral offset pans both the landing and the roll at 30 yards per full side.
        double landingPan = Math.Clamp(result.LateralYards / 30d, -1, 1);
        Play(landingEvent, landingPan);
        // Water and tree landings end the shot with no roll sound.
        if (landingEvent is "water-splash" or "tree-impact") return;
        // Rolls of one yard or less get no rolling sound.
        if (result.RollYards <= 1) return;
        try { await Task.Delay(125, token); }
        catch (OperationCanceledException) { return; }
        if (Enabled) Play("ball-rolling", landingPan);
    }

    public void PlayGuideEvent(string displayName)
    {
        string eventName = displayName.ToLowerInvariant().Replace(' ', '-');
        Play(eventName, 0);
    }

    public void Play(string eventName, double pan = 0)
    {
        if (!Enabled || volume <= 0) return;
        // Players are built lazily on the first play.
        if (players.Count == 0) Rebuild();
        // Pan is scaled to the seven steps built by Add: 0.4 gives 1.2, which rounds to step 1.
        // With panning off, every sound uses the centre step 0.
        int bucket = StereoPanning ? (int)Math.Round(Math.Clamp(pan, -1, 1) * 3) : 0;
        // A key with no player, such as an unknown event name, plays nothing.
        if (players.TryGetValue($"{eventName}|{bucket}", out var player)) player.Play();
    }

    private void Rebuild()
    {
        // Old players are disposed before the new set replaces them.
        foreach (var player in players.Values) player.Dispose();
        players.Clear();
        if (volume <= 0) return;
        // The five impacts and the rough, sand, green and water landings may come from files.
        // Fairway landing, tree impact, rolling, cup rattle and ambience are always synthesized.
        Add("driver-impact", AssetOr("driver-impact.wav", DriverImpact));
        Add("wood-impact", AssetOr("wood-impact.wav", WoodImpact));
        Add("iron-impact", AssetOr("iron-impact.wav", IronImpact));
        Add("wedge-impact", AssetOr("wedge-impact.wav", WedgeImpact));
        Add("putter-impact", AssetOr("putter-impact.wav", PutterImpact));
        Add("fairway-landing", FairwayLanding());
        Add("rough-landing", AssetOr("rough-landing.wav", RoughLanding));
        Add("sand-landing", AssetOr("sand-landing.wav", SandLanding));
        Add("green-landing", AssetOr("green-landing.wav", GreenLanding));
        Add("tree-impact", TreeImpact());
        Add("water-splash", AssetOr("water-splash.wav", WaterSplash));
        Add("ball-rolling", BallRolling());
        Add("cup-rattle", CupRattle());
        // A soft swell of filtered noise: the breeze of the course between shots.
        Add("course-ambience", Noise(3, .3, 60));
    }
    private void Add(string name, byte[] wave)
    {
        // Each event is stored once per pan step, so no panning happens at play time. Step 3
        // becomes pan 1.0, and step -1 becomes pan -0.333.
        for (int bucket = -3; bucket <= 3; bucket++)
        {
            // Each player gets its own read-only stream over its panned copy, and Load reads it up
            // front.
            var player = new SoundPlayer(new MemoryStream(PanPcm16Wave(wave, bucket / 3d), false));
            player.Load();
            players[$"{name}|{bucket}"] = player;
        }
    }

    private static byte[] PanPcm16Wave(byte[] source, double pan)
    {
        // Input that is not a RIFF/WAVE buffer at least as long as a header is returned unchanged.
        if (source.Length < 44 || !source.AsSpan(0, 4).SequenceEqual("RIFF"u8) ||
            !source.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return source;
        int channels = 0, sampleRate = 0, bits = 0, dataStart = 0, dataLength = 0;
        // Chunks are walked from just after the 12-byte RIFF header. A chunk whose declared size
        // runs past the buffer stops the scan.
        int offset = 12;
        while (offset <= source.Length - 8)
        {
            int size = BitConverter.ToInt32(source, offset + 4);
            if (size < 0 || offset + 8L + size > source.Length) break;
            string id = System.Text.Encoding.ASCII.GetString(source, offset, 4);
            // The fmt fields sit at fixed offsets from the chunk start: channels at 10, sample
            // rate at 12 and bits per sample at 22.
            if (id == "fmt " && size >= 16)
            {
                channels = BitConverter.ToInt16(source, offset + 10);
                sampleRate = BitConverter.ToInt32(source, offset + 12);
                bits = BitConverter.ToInt16(source, offset + 22);
            }
            if (id == "data") { dataStart = offset + 8; dataLength = size; break; }
            // Chunk bodies are padded to an even length, so an odd size skips one extra byte.
            offset += 8 + size + (size & 1);
        }
        // Only 16-bit mono or stereo audio with a data chunk is panned; anything else is returned
        // as it is.
        if (bits != 16 || channels is < 1 or > 2 || dataStart == 0) return source;
        // Panning only lowers the far side: pan 0.5 keeps the right channel at full level and
        // halves the left, while pan -1 silences the right.
        double left = pan > 0 ? 1 - pan : 1, right = pan < 0 ? 1 + pan : 1;
        // Frames are limited to the bytes actually present after the data header, and a trailing
        // partial frame is dropped.
        int frames = Math.Min(dataLength, source.Length - dataStart) / (channels * 2);
        var samples = new short[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            int index = dataStart + i * channels * 2;
            short l = BitConverter.ToInt16(source, index);
            // Mono input is copied to both channels, so the result is always stereo.
            short r = channels == 2 ? BitConverter.ToInt16(source, index + 2) : l;
            samples[i * 2] = (short)Math.Clamp(Math.Round(l * left), short.MinValue, short.MaxValue);
            samples[i * 2 + 1] = (short)Math.Clamp(Math.Round(r * right), short.MinValue, short.MaxValue);
        }
        return Wave(samples, sampleRate, 2);
    }

    /// <summary>
    /// Uses a user-editable WAV when present, falling back to bundled synthesis.
    /// </summary>
    private byte[] AssetOr(string fileName, Func<byte[]> fallback)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Sounds", fileName);
        if (!File.Exists(path)) return fallback();
        // File sounds get the volume applied here, while synthesized ones get it in Sample. Any
        // exception during the read or scaling falls back to synthesis.
        try { return ScalePcmWave(File.ReadAllBytes(path), volume); }
        catch { return fallback(); }
    }

    /// <summary>Applies in-app volume to replaceable PCM sounds.</summary>
    private static byte[] ScalePcmWave(byte[] source, double scale)
    {
        // Working on a copy leaves the source bytes untouched; non-WAV data comes back as the
        // unscaled copy.
        byte[] bytes = (byte[])source.Clone();
        if (bytes.Length < 44 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) ||
            !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return bytes;
        int bits = 0, channels = 1, sampleRate = 22050, dataStart = 0, dataLength = 0;
        int offset = 12;
        while (offset <= bytes.Length - 8)
        {
            int size = BitConverter.ToInt32(bytes, offset + 4);
            if (size < 0 || offset + 8L + size > bytes.Length) break;
            string id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
            if (id == "fmt " && size >= 16)
            {
                channels = BitConverter.ToInt16(bytes, offset + 10);
                sampleRate = BitConverter.ToInt32(bytes, offset + 12);
                bits = BitConverter.ToInt16(bytes, offset + 22);
            }
            if (id == "data") { dataStart = offset + 8; dataLength = size; break; }
            offset += 8 + size + (size & 1);
        }
        // The end is capped at the buffer length in case the data chunk declares more bytes than
        // exist.
        int end = Math.Min(bytes.Length, dataStart + dataLength);
        // 16-bit samples are scaled in place, little-endian; depths other than 16 and 24 are
        // returned unscaled.
        if (bits == 16)
            for (int i = dataStart; i + 1 < end; i += 2)
            {
                short scaled = (short)Math.Clamp(Math.Round(BitConverter.ToInt16(bytes, i) * scale),
                    short.MinValue, short.MaxValue);
                bytes[i] = (byte)scaled;
                bytes[i + 1] = (byte)(scaled >> 8);
            }
        else if (bits == 24)
        {
            // PCM-24 is normalized to 16-bit for .NET playback and shared volume.
            var samples24 = new short[Math.Max(0, dataLength / 3)];
            int written = 0;
            for (int i = dataStart; i + 2 < end; i += 3)
            {
                // Three little-endian bytes form a 24-bit value, and bit 23 sign-extends it. For
                // example, 0x800000 becomes -8388608, which divided by 256 keeps the top 16 bits
                // as -32768.
                int value = bytes[i] | (bytes[i + 1] << 8) | (bytes[i + 2] << 16);
                if ((value & 0x800000) != 0) value |= unchecked((int)0xFF000000);
                samples24[written++] = (short)Math.Clamp(Math.Round(value / 256d * scale),
                    short.MinValue, short.MaxValue);
            }
            // The result is 16-bit at the original rate and channel count, so PanPcm16Wave can
            // then handle it.
            return Wave(samples24, sampleRate, channels);
        }
        return bytes;
    }

    private byte[] Tone(double frequency, double seconds, double strength, double noiseStrength)
    {
        int count = (int)(22050 * seconds);
        var random = new Random((int)frequency);
        var samples = new short[count];
        for (int i = 0; i < count; i++)
        {
            double time = (double)i / count;
            double envelope = Math.Pow(1 - time, 3);
            double sine = Math.Sin(2 * Math.PI * frequency * i / 22050);
            double noise = random.NextDouble() * 2 - 1;
            samples[i] = Sample((sine * (1 - noiseStrength) + noise * noiseStrength) * envelope * strength);
        }
        return Wave(samples, 22050);
    }

    private byte[] Noise(double seconds, double strength, int smoothing)
    {
        int count = (int)(22050 * seconds);
        // The seed depends only on smoothing, so the same call always yields the same noise.
        var random = new Random(7000 + smoothing);
        var samples = new short[count];
        double low = 0;
        for (int i = 0; i < count; i++)
        {
            double time = (double)i / count;
            // This is a one-pole low-pass: each step moves 1/smoothing of the way toward fresh
            // noise, so a larger smoothing gives a softer sound.
            low += (random.NextDouble() * 2 - 1 - low) / smoothing;
            // The window starts and ends at zero and peaks before the midpoint.
            double window = Math.Sin(Math.PI * time) * Math.Pow(1 - time, .7);
            samples[i] = Sample(low * window * strength * 2.2);
        }
        return Wave(samples, 22050);
    }

    // Designed per impact family instead of reusing one face-impact waveform.
    // Each layer has its own pitch, duration and envelope so clubs sound distinct.
    private byte[] DriverImpact() => Synthesize(.24, 101, (t, random) =>
        Burst(t, .006, .018) * (random.NextDouble() * 2 - 1) * .95 +
        Math.Sin(2 * Math.PI * 1780 * t) * Decay(t, .022) * .38 +
        Math.Sin(2 * Math.PI * 112 * t) * Decay(t, .11) * .85);

    private byte[] WoodImpact() => Synthesize(.19, 202, (t, random) =>
        Burst(t, .004, .014) * (random.NextDouble() * 2 - 1) * .62 +
        Math.Sin(2 * Math.PI * 205 * t) * Decay(t, .075) * .72 +
        Math.Sin(2 * Math.PI * 890 * t) * Decay(t, .035) * .27);

    private byte[] IronImpact() => Synthesize(.22, 303, (t, random) =>
        Burst(t, .003, .011) * (random.NextDouble() * 2 - 1) * .38 +
        Math.Sin(2 * Math.PI * 1320 * t) * Decay(t, .085) * .58 +
        Math.Sin(2 * Math.PI * 2650 * t) * Decay(t, .045) * .22);

    private byte[] WedgeImpact() => Synthesize(.17, 404, (t, random) =>
        Math.Sin(2 * Math.PI * 1760 * t) * Decay(t, .038) * .48 +
        Burst(t, .016, .065) * (random.NextDouble() * 2 - 1) * .34 * Decay(t, .08));

    private byte[] PutterImpact() => Synthesize(.13, 505, (t, random) =>
        Math.Sin(2 * Math.PI * 2380 * t) * Decay(t, .032) * .62 +
        Math.Sin(2 * Math.PI * 410 * t) * Decay(t, .05) * .38);

    /// <summary>
    /// Two pulses, a thump at 18 ms and a weaker contact at 135 ms, shape both the noise and a 315
    /// Hz tone.
    /// </summary>
    private byte[] FairwayLanding() => Synthesize(.30, 606, (t, random) =>
    {
        double thump = Pulse(t, .018, .028) * .72, contact = Pulse(t, .135, .020) * .36;
        return (random.NextDouble() * 2 - 1) * (thump + contact) * .52 +
            Math.Sin(2 * Math.PI * 315 * t) * (thump + contact) * .38;
    });

    private byte[] RoughLanding()
    {
        double grass = 0;
        // The filter state is local to this call, so each rebuild starts it at zero; it relies on
        // Synthesize calling the lambda once per frame in order.
        return Synthesize(.46, 707, (time, random) =>
        {
            double noise = random.NextDouble() * 2 - 1;
            // A slower low-pass field keeps the stem layer dusty, not static.
            grass += (noise - grass) / 20;
            double thud = Math.Sin(2 * Math.PI * 82 * time) * Decay(time, .095) * .58;
            double stems = grass * Burst(time, .020, .320) * Decay(time, .25) * 1.05;
            return thud + stems;
        });
    }

    private byte[] SandLanding()
    {
        double lowPass = 0;
        return Synthesize(.62, 808, (time, random) =>
        {
            double noise = random.NextDouble() * 2 - 1;
            lowPass += (noise - lowPass) / 10;
            // Subtracting the smoothed noise keeps only its fast changes, which acts as a
            // high-pass.
            double grit = noise - lowPass;
            double subtleBody = Math.Sin(2 * Math.PI * 64 * time) * Decay(time, .065) * .24;
            double scatter = grit * Burst(time, .010, .48) * Decay(time, .28) * .68;
            return subtleBody + scatter;
        });
    }

    /// <summary>
    /// This uses the same two-pulse shape as the fairway landing, but earlier, on a 560 Hz tone
    /// with less noise.
    /// </summary>
    private byte[] GreenLanding() => Synthesize(.31, 909, (t, random) =>
    {
        double thump = Pulse(t, .012, .022) * .72, contact = Pulse(t, .105, .018) * .36;
        return Math.Sin(2 * Math.PI * 560 * t) * (thump + contact) +
            (random.NextDouble() * 2 - 1) * (thump + contact) * .24;
    });

    /// <summary>
    /// Shifting time by the pulse start makes the 245 Hz tone begin at zero phase when its pulse
    /// opens at 85 ms.
    /// </summary>
    private byte[] TreeImpact() => Synthesize(.31, 1001, (t, random) =>
        Math.Sin(2 * Math.PI * 168 * t) * Decay(t, .075) * .82 +
        (random.NextDouble() * 2 - 1) * Burst(t, .002, .035) * .55 +
        Math.Sin(2 * Math.PI * 245 * Math.Max(0, t - .085)) * Pulse(t, .085, .09) * .34);

    /// <summary>
    /// The tone's instantaneous frequency is 125 - 130t Hz, so its pitch falls across the splash.
    /// </summary>
    private byte[] WaterSplash() => Synthesize(.72, 1102, (t, random) =>
        Math.Sin(2 * Math.PI * (125 - 65 * t) * t) * Decay(t, .09) * .45 +
        (random.NextDouble() * 2 - 1) * Burst(t, .008, .52) * Decay(t, .23) * .62 +
        Math.Sin(2 * Math.PI * 1350 * t) * Pulse(t, .19, .24) * .13);

    /// <summary>
    /// The 12th power of the positive half of a 37 Hz sine leaves one narrow tick per cycle, so
    /// there are 37 ticks a second over quiet noise.
    /// </summary>
    private byte[] BallRolling() => Synthesize(.52, 1203, (t, random) =>
        (random.NextDouble() * 2 - 1) * .10 * Decay(t, .45) +
        Math.Pow(Math.Max(0, Math.Sin(2 * Math.PI * 37 * t)), 12) * .13 * Decay(t, .42));

    /// <summary>
    /// An immediate 1650 Hz ring is followed by 310 Hz and 2240 Hz pulses opening at 70 ms and 160
    /// ms, each starting at zero phase.
    /// </summary>
    private byte[] CupRattle() => Synthesize(.38, 1304, (t, random) =>
        Math.Sin(2 * Math.PI * 1650 * t) * Decay(t, .048) * .38 +
        Math.Sin(2 * Math.PI * 310 * Math.Max(0, t - .07)) * Pulse(t, .07, .12) * .45 +
        Math.Sin(2 * Math.PI * 2240 * Math.Max(0, t - .16)) * Pulse(t, .16, .16) * .20);

    /// <summary>
    /// The source is called once per frame, in order, with time in seconds. The fixed seed makes
    /// each sound identical on every rebuild.
    /// </summary>
    private byte[] Synthesize(double seconds, int seed,
        Func<double, Random, double> source)
    {
        int frames = (int)(22050 * seconds);
        var random = new Random(seed);
        var raw = new double[frames];
        double peak = 0;
        for (int i = 0; i < frames; i++)
        {
            double t = (double)i / 22050;
            // A linear 4 ms fade-in and 8 ms fade-out make every sound start and end at zero
            // instead of jumping.
            double attack = Math.Min(1, t / .004);
            double release = Math.Min(1, (seconds - t) / .008);
            raw[i] = source(t, random) * attack * release;
            peak = Math.Max(peak, Math.Abs(raw[i]));
        }
        // The peak is normalized to 0.82 before volume: at volume 0.7 the loudest sample is about
        // 0.82 × 0.7 × 32767 ≈ 18808. An all-silent source keeps a scale of 1.
        double scale = peak <= 0 ? 1 : .82 / peak;
        var samples = new short[frames];
        for (int i = 0; i < frames; i++) samples[i] = Sample(raw[i] * scale);
        return Wave(samples, 22050);
    }

    /// <summary>
    /// After one duration the value has fallen to e^-6, about 0.25%.
    /// </summary>
    static double Decay(double time, double duration) => Math.Exp(-6 * time / duration);

    /// <summary>
    /// A half-sine window from start to start + duration, zero outside it.
    /// </summary>
    static double Burst(double time, double start, double duration)
        => time < start || time > start + duration ? 0 : Math.Sin(Math.PI * (time - start) / duration);

    /// <summary>
    /// This is Burst weighted toward its start; by the end the exponential is e^-4, about 1.8%.
    /// </summary>
    static double Pulse(double time, double start, double duration)
        => Burst(time, start, duration) * Math.Exp(-4 * (time - start) / duration);

    /// <summary>
    /// Converts a -1..1 value to 16-bit with the current volume applied, clipping at the limits.
    /// </summary>
    private short Sample(double value)
        => (short)Math.Clamp(value * volume * 32767, short.MinValue, short.MaxValue);

    /// <summary>
    /// Writes a 44-byte PCM header: the RIFF size is 36 plus the data bytes, the byte rate is rate
    /// × channels × 2, and the block align is channels × 2. Stereo callers pass interleaved
    /// samples, so samples.Length counts both channels.
    /// </summary>
    private static byte[] Wave(short[] samples, int sampleRate, int channels = 1)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8.ToArray());
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVEfmt "u8.ToArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)channels);
        writer.Write(sampleRate);
        writer.Write(sampleRate * channels * 2);
        writer.Write((short)(channels * 2));
        writer.Write((short)16);
        writer.Write("data"u8.ToArray());
        writer.Write(samples.Length * 2);
        foreach (short sample in samples) writer.Write(sample);
        return stream.ToArray();
    }

    /// <summary>
    /// A later Play rebuilds the players, because the dictionary is then empty.
    /// </summary>
    public void Dispose()
    {
        foreach (var player in players.Values) player.Dispose();
        players.Clear();
    }
}
