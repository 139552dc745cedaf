/*
 * Runs a dice baseball game and the pieces around it. Catalog loads key=value text from an
 * embedded resource. SoloRecord and SoundPreferences are stored as JSON under the local
 * application data folder. GameSounds plays a planned list of clips one after another. Match holds
 * the rules. ModeWindow lets the player pick solo or online play. A caller commits a pitch with
 * ChoosePitch and then calls Play with a batting action; the result key it returns is what
 * GameSounds.Plan turns into clip names. All match state (count, outs, bases, runs per side,
 * inning) lives in the Match instance and changes only through Play.
 */
using System.Linq;
using System.Text.Json;

namespace CydeNor.DiceBaseball;

public static class Catalog
{
    private static Dictionary<string, string> Load()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CydeNor.DiceBaseball.Text.txt")!;
        using var reader = new StreamReader(stream);
        // Trimming '\r' lets CRLF files work. Lines without '=' are dropped. Splitting at the
        // first '=' lets values contain '=', and a literal backslash-n becomes a real newline.
        // Keys must be unique, since ToDictionary throws on a repeat.
        return reader.ReadToEnd().Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.Contains('=')).Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => x[1].Replace("\\n", "\n"));
    }
    /// <summary>
    /// Loaded once, when the class is first used.
    /// </summary>
    private static readonly Dictionary<string, string> Entries = Load();
    /// <summary>
    /// A key that is not in the table returns the text stored under errorRequest.
    /// </summary>
    public static string T(string key) => Entries.TryGetValue(key, out var value) ? value : Entries["errorRequest"];
}
public sealed class SoloRecord
{
    public int Wins { get; set; }
    public int Losses { get; set; }
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeNor", "DiceBaseball", "solo-record.json");
    public static SoloRecord Load()
    {
        // A missing, unreadable or malformed file gives a fresh 0–0 record, and a file holding
        // JSON null also gives one through the ?? fallback.
        try { return JsonSerializer.Deserialize<SoloRecord>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
    public static void Record(bool won)
    {
        // The record is reloaded from disk before the increment, so each result adds to whatever
        // is already stored; write errors are ignored.
        var record = Load();
        if (won) record.Wins++; else record.Losses++;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(record));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
public sealed class SoundPreferences
{
    public bool Muted { get; set; }
    /// <summary>
    /// These defaults stay in force when no settings file exists or a property is absent from it.
    /// </summary>
    public double Effects { get; set; } = .65;
    public double Crowd { get; set; } = .4;
    public double TurnDelaySeconds { get; set; } = 1.5;
}
public sealed class GameSounds : IDisposable
{
    public static readonly string[] Events = ["bat_hit", "glove_catch", "swing_miss", "bunt_contact", "base_slide", "home_run_crowd", "umpire_out", "umpire_safe", "umpire_strike_three", "umpire_play_ball", "inning_organ"];
    public SoundPreferences Preferences { get; private set; } = new();
    private CancellationTokenSource? playback;
    private readonly System.Windows.Media.MediaPlayer player = new();
    private readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeNor", "DiceBaseball", "sound-settings.json");
    private string current = "";
    public GameSounds()
    {
        // If reading fails, Preferences keeps the defaults from its initializer.
        try { Preferences = JsonSerializer.Deserialize<SoundPreferences>(File.ReadAllText(settingsFile)) ?? new(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        // Values read from disk are forced into range, so a stored Effects of 1.7 becomes 1 and
        // NaN becomes .5.
        Preferences.Effects = Level(Preferences.Effects); Preferences.Crowd = Level(Preferences.Crowd);
        // The turn delay is kept between 0 and 5 seconds, and a non-finite value falls back to
        // 1.5.
        Preferences.TurnDelaySeconds = double.IsFinite(Preferences.TurnDelaySeconds) ? Math.Clamp(Preferences.TurnDelaySeconds, 0, 5) : 1.5;
    }
    /// <summary>
    /// Clamps a volume to 0–1, so -0.2 becomes 0.
    /// </summary>
    private static double Level(double level) => double.IsFinite(level) ? Math.Clamp(level, 0, 1) : .5;
    public void Apply()
    {
        // Volume follows the clip now playing: the crowd level for the home-run crowd clip, the
        // effects level for any other. After that the preferences are saved.
        player.Volume = Preferences.Muted ? 0 : Level(current == "home_run_crowd" ? Preferences.Crowd : Preferences.Effects);
        if (Preferences.Muted) Stop();
        try { Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!); File.WriteAllText(settingsFile, JsonSerializer.Serialize(Preferences)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Turns a result key into an ordered clip list. For example, buntGood gives bunt_contact then
    /// umpire_out, and homer with finished set gives bat_hit, home_run_crowd, inning_organ. An
    /// unknown key gives only the organ when the half ended, otherwise an empty list.
    /// </summary>
    public static string[] Plan(string result, bool halfEnded, bool finished)
    {
        var events = new List<string>();
        if (result is "single" or "double" or "triple" or "homer" or "foul") events.Add("bat_hit");
        else if (result is "buntGood" or "buntStrikeout") events.Add("bunt_contact");
        else if (result == "swingStrike") events.AddRange(["swing_miss", "glove_catch"]);
        else if (result == "strikeout") events.AddRange(["glove_catch", "umpire_strike_three"]);
        else if (result is "ball" or "walk" or "calledStrike") events.Add("glove_catch");
        else if (result == "stealSafe") events.AddRange(["base_slide", "umpire_safe"]);
        else if (result == "stealOut") events.AddRange(["base_slide", "umpire_out"]);
        else if (result is "out" or "buntBad") events.AddRange(["glove_catch", "umpire_out"]);
        // This second pass appends the umpire call or crowd after the contact sound chosen by the
        // chain above.
        if (result == "buntGood") events.Add("umpire_out");
        if (result == "buntStrikeout") events.Add("umpire_strike_three");
        if (result == "homer") events.Add("home_run_crowd");
        if (halfEnded || finished) events.Add("inning_organ");
        return events.ToArray();
    }
    public async void Play(params string[] events)
    {
        // Stopping first cancels any earlier sequence, so only one sequence drives the shared
        // player at a time.
        Stop();
        if (Preferences.Muted) return;
        var session = new CancellationTokenSource();
        // Stop cancels through this field, so it always points at the newest session.
        playback = session;
        try
        {
            foreach (var name in events)
            {
                session.Token.ThrowIfCancellationRequested();
                // Names outside Events, and clips with no file, are skipped instead of failing the
                // sequence.
                if (!Events.Contains(name)) continue;
                var path = Path.Combine(AppContext.BaseDirectory, "Sounds", $"{name}.wav");
                if (!File.Exists(path)) continue;
                current = name;
                // Asynchronous continuations keep the rest of the loop from running inline inside
                // the MediaEnded handler.
                var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler ended = (_, _) => done.TrySetResult();
                EventHandler<System.Windows.Media.ExceptionEventArgs> failed = (_, _) => done.TrySetResult();
                // The handlers are attached before Open so an early end or failure is not missed.
                // They are detached in finally so a later clip cannot complete this clip's task.
                player.MediaEnded += ended; player.MediaFailed += failed;
                try
                {
                    player.Volume = Level(name == "home_run_crowd" ? Preferences.Crowd : Preferences.Effects);
                    player.Open(new Uri(path)); player.Play();
                    // Each clip waits for its end or failure, for at most 8 seconds. A timeout or
                    // a cancellation throws, is caught below, and ends the whole sequence.
                    await done.Task.WaitAsync(TimeSpan.FromSeconds(8), session.Token);
                }
                finally { player.MediaEnded -= ended; player.MediaFailed -= failed; }
            }
        }
        catch (Exception error) when (error is OperationCanceledException or TimeoutException or InvalidOperationException or IOException) { }
        finally
        {
            // Only the session that is still current closes the player. A session cancelled by a
            // newer Play must leave the newer clip playing.
            if (ReferenceEquals(playback, session)) { player.Close(); playback = null; }
            session.Dispose();
        }
    }
    /// <summary>
    /// Cancel ends the waiting loop, and Close silences the current clip at once.
    /// </summary>
    public void Stop() { playback?.Cancel(); player.Close(); }
    public void Dispose() => Stop();
}
public sealed class Match
{
    public bool FullGame { get; }
    public int Balls { get; private set; }
    public int Strikes { get; private set; }
    /// <summary>
    /// Indexes Runs; side 1 bats second in each inning.
    /// </summary>
    public int Side { get; private set; }
    public int Outs { get; private set; }
    public int Inning { get; private set; } = 1;
    public int[] Runs { get; } = new int[2];
    /// <summary>
    /// Index 0 is first base, 1 is second and 2 is third.
    /// </summary>
    public bool[] Bases { get; } = new bool[3];
    public bool Finished { get; private set; }
    public string LastPitch { get; private set; } = "challenge";
    /// <summary>
    /// Each Play needs a pitch committed through ChoosePitch, and Play clears it once an action
    /// resolves.
    /// </summary>
    public bool PitchReady => pitch is not null;
    public void ChoosePitch(string choice)
    {
        if (Finished || PitchReady) throw new InvalidOperationException("Pitch already committed or game over.");
        if (choice is not ("challenge" or "careful" or "pitchout")) throw new ArgumentException("Unknown pitch.");
        pitch = choice;
    }
    private readonly Random random;
    private string? pitch;
    /// <summary>
    /// A fixed seed makes the roll sequence repeatable.
    /// </summary>
    public Match(int? seed = null, bool fullGame = false) { random = seed is null ? new() : new(seed.Value); FullGame = fullGame; }
    public string Play(string action)
    {
        if (Finished) return "finished";
        if (!PitchReady) return "needPitch";
        // These rejections return a key without using up the committed pitch: a steal needs a
        // runner on first and second base open, and a bunt needs fewer than two outs and at least
        // one runner.
        if (action == "steal" && (!Bases[0] || Bases[1])) return "noSteal";
        if (action == "bunt" && (Outs >= 2 || !Bases.Any(x => x))) return "noBunt";
        if (action is not ("normal" or "power" or "bunt" or "steal" or "take") || (action == "take" && !FullGame)) throw new ArgumentException("Unknown action", nameof(action));
        // A single 0–99 roll decides each action, and the pitch is consumed here.
        int roll = random.Next(100); LastPitch = pitch!; pitch = null; string result;
        if (action == "steal")
        {
            Bases[0] = false;
            // Percent chance of success, e.g. a roll of 70 is safe against careful (75) but out
            // against challenge (65); the runner leaves first base either way.
            int chance = LastPitch == "pitchout" ? 25 : LastPitch == "careful" ? 75 : 65;
            if (roll < chance) { Bases[1] = true; result = "stealSafe"; } else { Outs++; result = "stealOut"; }
        }
        else if (FullGame) result = ResolvePitch(action, roll);
        else if (action == "bunt")
        {
            Outs++;
            // In quick mode a bunt always costs an out, and a good bunt moves every runner up one
            // base without putting the batter on base.
            if (roll < (LastPitch == "pitchout" ? 45 : 75)) { Advance(1, false); result = "buntGood"; } else result = "buntBad";
        }
        else
        {
            // Outs, walks and hits fill the roll range in that order. A normal swing against
            // challenge gives out 0–59, walk 60–62 and a hit on 63–99, with totalHit 7.
            int outChance = action == "power" ? 70 : 60, walkChance = 8, totalHit = action == "power" ? 8 : 4;
            if (LastPitch == "challenge") { walkChance = 3; totalHit += 3; }
            else if (LastPitch == "careful") { walkChance = 16; totalHit = action == "power" ? 3 : 1; }
            else { outChance -= 12; walkChance = 18; }
            if (roll < outChance) { Outs++; result = "out"; }
            else if (roll < outChance + walkChance) { Walk(); result = "walk"; }
            else
            {
                // Hits are graded from the top of the range. Continuing the example: homer 93,
                // triple 92, threshold max(63, 92-7) = 85, so rolls 93–99 are homers, 92 a triple,
                // 85–91 doubles and 63–84 singles.
                int homer = 100 - totalHit, triple = homer - 1, adjust = action == "power" ? 5 : 7;
                int threshold = Math.Max(outChance + walkChance, triple - adjust);
                int hit = roll >= homer ? 4 : roll >= triple ? 3 : roll >= threshold ? 2 : 1;
                Advance(hit, true); result = hit switch { 1 => "single", 2 => "double", 3 => "triple", _ => "homer" };
            }
        }
        // From the ninth inning on, the second side taking the lead ends the game at once, even
        // before three outs.
        if (Inning >= 9 && Side == 1 && Runs[1] > Runs[0]) Finished = true;
        // The third out clears the count and the bases. After the top half, the game ends if side
        // 1 already leads from the ninth on; after the bottom half it ends if the scores differ,
        // and otherwise another inning starts.
        if (!Finished && Outs >= 3)
        {
            Strikes = Balls = Outs = 0; Array.Clear(Bases);
            if (Side == 0)
            {
                if (Inning >= 9 && Runs[1] > Runs[0]) Finished = true;
                else Side = 1;
            }
            else if (Inning >= 9 && Runs[0] != Runs[1]) Finished = true;
            else { Side = 0; Inning++; }
        }
        return result;
    }
    private string ResolvePitch(string action, int roll)
    {
        // Against careful, rolls 0–39 are balls, and the fourth ball forces a walk.
        int balls = LastPitch == "careful" ? 40 : LastPitch == "pitchout" ? 75 : 22;
        if (roll < balls)
        {
            if (++Balls < 4) return "ball";
            Walk(); Strikes = Balls = 0; return "walk";
        }
        // Misses come next. A normal swing against challenge has missLimit 40, so 22–39 is a
        // swinging strike, 40–55 a foul and 56–99 contact. A take turns every non-ball roll into a
        // called strike.
        int missLimit = balls + (action == "power" ? 28 : 18);
        if (action == "take" || roll < Math.Min(95, missLimit))
        {
            if (++Strikes < 3) return action == "take" ? "calledStrike" : "swingStrike";
            Outs++; Strikes = Balls = 0; return "strikeout";
        }
        if (roll < Math.Min(97, missLimit + 16))
        {
            // A foul adds a strike only below two strikes. With two strikes a foul bunt is a
            // strikeout, while any other foul leaves the count unchanged.
            if (Strikes < 2) Strikes++; else if (action == "bunt") { Outs++; Strikes = Balls = 0; return "buntStrikeout"; }
            return "foul";
        }
        Strikes = Balls = 0;
        if (action == "bunt") { Outs++; Advance(1, false); return "buntGood"; }
        // A second roll decides balls in play, and 65 of every 100 are outs.
        int inPlay = random.Next(100);
        if (inPlay < 65) { Outs++; return "out"; }
        int adjust = action == "power" ? 12 : 6;
        if (LastPitch == "challenge") adjust += 3; else if (LastPitch == "careful") adjust -= 3;
        // A power swing against challenge has adjust 15, so 85–99 is a homer, 84 a triple, 76–83 a
        // double and 65–75 a single.
        int hit = inPlay >= 100 - adjust ? 4 : inPlay >= 99 - adjust ? 3 : inPlay >= 91 - adjust ? 2 : 1;
        Advance(hit, true); return hit switch { 1 => "single", 2 => "double", 3 => "triple", _ => "homer" };
    }
    private void Advance(int count, bool batter)
    {
        // Runners move from third back to first, so each runner leaves its base before the one
        // behind lands there; a runner scores when index+count reaches 3. With runners on first
        // and third, a double scores the third-base runner and puts the first-base runner on
        // third.
        for (int index = 2; index >= 0; index--)
        {
            if (!Bases[index]) continue;
            Bases[index] = false;
            if (index + count >= 3) Runs[Side]++; else Bases[index + count] = true;
        }
        if (!batter) return;
        // The batter takes base count-1, or scores on a homer.
        if (count == 4) Runs[Side]++; else Bases[count - 1] = true;
    }
    private void Walk()
    {
        // Only forced runners move, so the runner on third scores only when the bases were loaded.
        if (Bases[0])
        {
            if (Bases[1]) { if (Bases[2]) Runs[Side]++; Bases[2] = true; }
            Bases[1] = true;
        }
        Bases[0] = true;
    }
}
public sealed class ModeWindow : System.Windows.Window
{
    public bool Online { get; private set; }
    public Uri Server { get; }
    public ModeWindow(string? token, string[] args)
    {
        // The --server= prefix is 9 characters long; without the argument the built-in address is
        // used.
        Server = new(args.FirstOrDefault(x => x.StartsWith("--server="))?[9..] ?? "https://torvelia.com/");
        // Plain HTTP is accepted only for a loopback host.
        if (Server.Scheme != "https" && !(Server.IsLoopback && Server.Scheme == "http")) throw new ArgumentException("Use HTTPS or loopback HTTP.");
        Title = Catalog.T("modeTitle"); Width = 480; SizeToContent = System.Windows.SizeToContent.Height;
        var panel = new System.Windows.Controls.StackPanel { Margin = new(20) };
        var record = SoloRecord.Load();
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = string.Format(Catalog.T("soloRecord"), record.Wins, record.Losses), TextWrapping = System.Windows.TextWrapping.Wrap });
        foreach (var online in new[] { false, true })
        {
            // Without a token the online button is disabled.
            var button = new System.Windows.Controls.Button { Content = Catalog.T(online ? "modeOnline" : "modeSolo"), Margin = new(0, 10, 0, 0), Padding = new(12), IsEnabled = !online || token is not null };
            // Closing with DialogResult true lets the caller read Online to learn which mode was
            // picked.
            button.Click += (_, _) => { Online = online; DialogResult = true; };
            panel.Children.Add(button);
        }
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = Catalog.T(token is null ? "onlineSignInHelp" : "onlineTestingNotice"), Margin = new(0, 12, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap });
        Content = panel;
    }
}
