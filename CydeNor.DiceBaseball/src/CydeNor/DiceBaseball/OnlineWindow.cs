/*
 * Lets a signed-in player browse, create, join, resume and close online dice-baseball tables on a
 * server, then play turns at one table. Every button runs through Run, whose one-slot semaphore
 * keeps at most one request in flight and turns request, timeout and JSON failures into spoken
 * status text. A two-second timer polls either the table list or the open table. Render appends
 * events newer than lastSequence, plays sounds, rebuilds the legal-action buttons and announces
 * the state. A move is kept in pending with its table version and action id, so Retry can resend
 * the same body after a network failure; while it is set, the lobby and choices stay disabled.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
namespace CydeNor.DiceBaseball;
/// <summary>Online tables played in the Quick or Full format.</summary>
public sealed class OnlineWindow : Window
{
    /// <summary>
    /// Relative to the server base address; the table id is appended both to fetch one table and to
    /// post an action to it.
    /// </summary>
    private const string Route = "api/dice-baseball/tables";
    private readonly HttpClient http;
    /// <summary>
    /// Polls every two seconds; the tick handler skips the poll while an action runs or one is
    /// pending.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Checks every 100 ms whether the turn delay has passed, then re-enables the choices and stops
    /// itself.
    /// </summary>
    private readonly DispatcherTimer paceTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// UTC time before which choices stay disabled and ordinary moves in Send are dropped; Render
    /// sets it to now plus TurnDelaySeconds.
    /// </summary>
    private DateTime nextActionAt;
    /// <summary>
    /// One permit: a click that arrives while another action holds it is ignored, not queued.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly GameSounds sounds = new();
    private readonly ListBox tables = new() { Height = 150 }, history = new() { Height = 190 };
    private readonly TextBox team = new() { Text = Catalog.T("teamDefault"), MaxLength = 40 };
    private readonly ComboBox format = new() { ItemsSource = new[] { Catalog.T("quickFormat"), Catalog.T("fullFormat") }, SelectedIndex = 0 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    private readonly StackPanel lobby = new(), play = new(), choices = new();
    private readonly Button retry;
    /// <summary>
    /// Parallel to the rows of the tables list, so a list index is also an index into this array.
    /// </summary>
    private TableState[] entries = [];
    /// <summary>
    /// Null while in the lobby; once set, Refresh fetches only this table.
    /// </summary>
    private TableState? table;
    /// <summary>
    /// Body of the last action not yet confirmed by the server; non-null enables Retry and disables
    /// the lobby and choices.
    /// </summary>
    private Dictionary<string, object?>? pending;
    private string pendingTable = "";
    /// <summary>
    /// Highest event sequence already added to history; lastVersion of -1 forces the next Render to
    /// redraw and give the full description.
    /// </summary>
    private long lastSequence;
    private int lastVersion = -1;
    private bool closed;

    public OnlineWindow(string token, Uri server)
    {
        // A request that exceeds the ten-second timeout throws TaskCanceledException, which Run
        // reports as a connection or pending error.
        http = new() { BaseAddress = server, Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Title = Catalog.T("onlineTitle"); Width = 800; Height = 760;

        var page = new StackPanel { Margin = new Thickness(20) };
        page.Children.Add(new TextBlock { Text = Catalog.T("onlineTestingNotice"), TextWrapping = TextWrapping.Wrap });
        page.Children.Add(lobby);
        page.Children.Add(play);
        page.Children.Add(status);
        Label(lobby, "teamLabel", team); Label(lobby, "formatLabel", format); Label(lobby, "tablesLabel", tables);
        Add(lobby, "createTable", Create); Add(lobby, "joinTable", Join); Add(lobby, "resumeTable", Resume); Add(lobby, "refreshTables", Refresh); Add(lobby, "closeTable", CloseTable);
        Label(play, "history", history); play.Children.Add(choices);
        // Resets the tracking state so a later Resume starts a fresh history and a full
        // description.
        Add(play, "returnLobby", () => { table = null; lastVersion = -1; lastSequence = 0; sounds.Stop(); ShowLobby(); return Refresh(); });
        retry = Add(page, "retryAction", Retry); retry.IsEnabled = false;
        Add(page, "soundMute", () => { sounds.Preferences.Muted = !sounds.Preferences.Muted; sounds.Apply(); Say(Catalog.T(sounds.Preferences.Muted ? "soundMuted" : "soundUnmuted")); return Task.CompletedTask; });
        page.Children.Add(new TextBlock { Text = Catalog.T("turnDelay") });
        var delay = new Slider { Minimum = 0, Maximum = 5, TickFrequency = .5,
            IsSnapToTickEnabled = true, Value = sounds.Preferences.TurnDelaySeconds };
        AutomationProperties.SetName(delay, Catalog.T("turnDelay"));
        delay.ValueChanged += (_, e) => { sounds.Preferences.TurnDelaySeconds = e.NewValue; sounds.Apply(); };
        page.Children.Add(delay);
        Add(page, "help", () => { ShowHelp(); return Task.CompletedTask; });
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        Content = new ScrollViewer { Content = page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1) { ShowHelp(); e.Handled = true; }
            else if (e.Key == Key.F2)
            {
                Say(table is null ? Catalog.T("chooseTable") : Describe(table));
                e.Handled = true;
            }
        };
        // The lobby list is loaded once before polling starts.
        Loaded += async (_, _) => { ShowLobby(); await Run(Refresh); timer.Start(); };
        // CurrentCount of 1 means no action is running, so polls never overlap a click or a
        // pending retry.
        timer.Tick += async (_, _) => { if (gate.CurrentCount == 1 && pending is null) await Run(Refresh); };
        paceTimer.Tick += (_, _) =>
        {
            if (DateTime.UtcNow < nextActionAt) return;
            // Choices come back only if no action is waiting to be confirmed.
            paceTimer.Stop(); choices.IsEnabled = pending is null;
            // Focus moves to the first choice only when nothing in an active window holds focus.
            if (IsActive && Keyboard.FocusedElement is null)
                choices.Children.OfType<Button>().FirstOrDefault()?.Focus();
        };
        // The closed flag is checked after awaits in Run, Refresh, Retry, Render and Say, so late
        // replies do not touch the disposed client.
        Closed += (_, _) => { closed = true; timer.Stop(); paceTimer.Stop(); sounds.Dispose(); http.Dispose(); };
    }

    private static void Label(Panel panel, string key, Control control)
    {
        // Target links the label to the control, and the same text becomes its accessible name.
        panel.Children.Add(new Label { Content = Catalog.T(key), Target = control });
        AutomationProperties.SetName(control, Catalog.T(key));
        panel.Children.Add(control);
    }
    private Button Add(Panel parent, string key, Func<Task> action)
    {
        var button = new Button { Content = Catalog.T(key), Padding = new Thickness(10), Margin = new Thickness(0, 4, 0, 4) };
        // Every button goes through Run, so clicks share the gate and its error handling.
        button.Click += async (_, _) => await Run(action);
        parent.Children.Add(button); return button;
    }

    private async Task Run(Func<Task> action)
    {
        // WaitAsync(0) returns false at once when the permit is taken.
        if (!await gate.WaitAsync(0)) return;
        try { await action(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        { if (!closed) Say(Catalog.T(ex is InvalidOperationException ? ex.Message : pending is null ? "errorConnection" : "errorPending")); }
        finally { gate.Release();
            // Recomputes the enabled states after every action, whether it succeeded or failed.
            if (!closed) { retry.IsEnabled = pending is not null; choices.IsEnabled = pending is null && DateTime.UtcNow >= nextActionAt; lobby.IsEnabled = pending is null; } }
    }
    private async Task<T> Get<T>(string path)
    {
        using var response = await http.GetAsync(path); await Ensure(response);
        // The null-forgiving read assumes the body is not JSON null.
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
    private async Task Ensure(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var key = "errorRequest";
        // The server's "message" property, if present, is used as a catalog key; a missing
        // property or an unreadable body leaves "errorRequest".
        try { var doc = await response.Content.ReadFromJsonAsync<JsonElement>(); key = doc.GetProperty("message").GetString() ?? key; } catch { }
        throw new InvalidOperationException(key);
    }
    private async Task Refresh()
    {
        if (table is not null) { Render(await Get<TableState>($"{Route}/{table.Id}")); return; }
        // The selected table's id is saved first, so the selection follows that table even if the
        // list reorders.
        var selected = tables.SelectedIndex >= 0 && tables.SelectedIndex < entries.Length ? entries[tables.SelectedIndex].Id : null;
        var loaded = await Get<TableState[]>(Route);
        if (closed) return;
        entries = loaded;
        var rows = entries.Select(t => string.Format(Catalog.T("tableRow"), t.Owner,
            Catalog.T(t.Format == "full" ? "fullFormat" : "quickFormat"), t.Players.Length, Catalog.T("phase_" + t.Phase))).ToArray();
        // ItemsSource is replaced only when the text changes, so a poll with no changes leaves the
        // list and its selection alone.
        if (!rows.SequenceEqual(tables.Items.Cast<string>())) tables.ItemsSource = rows;
        // FindIndex gives -1 when the saved table is gone or nothing was selected; Math.Max turns
        // that into 0, selecting the first row.
        if (entries.Length is not 0) tables.SelectedIndex = Math.Max(0, Array.FindIndex(entries, t => t.Id == selected));
    }
    private TableState Selected() =>
        tables.SelectedIndex >= 0 && tables.SelectedIndex < entries.Length ? entries[tables.SelectedIndex] : throw new InvalidOperationException("errorSelectTable");
    private async Task Create()
    {
        // Format index 1 sends "full"; any other index sends "quick".
        using var response = await http.PostAsJsonAsync(Route, new { mode = format.SelectedIndex == 1 ? "full" : "quick" });
        await Ensure(response); var created = (await response.Content.ReadFromJsonAsync<TableState>())!;
        // If the new table is not in the reloaded list, FindIndex gives -1 and the selection is
        // cleared.
        await Refresh(); tables.SelectedIndex = Array.FindIndex(entries, t => t.Id == created.Id); Say(Catalog.T("tableCreated"));
    }
    private Task Join() => Send(Selected(), "join");
    private async Task Resume()
    {
        // A negative seat means the player has no seat at this table.
        var selected = Selected(); if (selected.YourSeat < 0) throw new InvalidOperationException("errorNotSeated");
        // History starts after the last event already in the listed state, so older plays are not
        // replayed.
        table = selected; lastSequence = selected.Events.LastOrDefault()?.Sequence ?? 0; lastVersion = -1; await Refresh();
    }
    private Task CloseTable() => Send(Selected(), "close");
    private async Task Send(TableState state, string action)
    {
        if (pending is not null) throw new InvalidOperationException("errorPending");
        // During the turn delay ordinary moves are silently dropped, while join, close, leave and
        // forfeit still go through.
        if (DateTime.UtcNow < nextActionAt && action is not ("join" or "close" or "leave" or "forfeit")) return;
        // The version is the one the player last saw; the action id is new per Send and reused by
        // every Retry of it.
        pending = new() { ["action"] = action, ["version"] = state.Version, ["actionId"] = Guid.NewGuid().ToString(),
            ["teamName"] = team.Text.Trim() };
        pendingTable = state.Id;
        await Retry();
    }
    private async Task Retry()
    {
        if (pending is null) return;
        var action = (string)pending["action"]!;
        using var response = await http.PostAsJsonAsync($"{Route}/{pendingTable}", pending);
        // A server rejection clears pending before Ensure throws, so it is not retried; network
        // and parse failures leave pending set for the Retry button.
        if (!response.IsSuccessStatusCode) { pending = null; await Ensure(response); }
        var fresh = (await response.Content.ReadFromJsonAsync<TableState>())!;
        pending = null;
        if (closed) return;
        // Close and leave return to the lobby instead of rendering the returned table.
        if (action is "close" or "leave")
        {
            table = null; lastSequence = 0; lastVersion = -1; ShowLobby(); await Refresh();
            return;
        }
        table = fresh; Render(fresh);
    }
    private void ShowLobby() { lobby.Visibility = Visibility.Visible; play.Visibility = Visibility.Collapsed; }

    private string Describe(TableState state)
    {
        var s = state.Match;
        var teams = string.Join(". ", state.Players.Select(p =>
            string.Format(Catalog.T("teamDisplay"), p.Team, p.Manager)));
        // Side 0 reads as the top half; the two Runs entries fill the score slots in array order.
        var line = string.Format(Catalog.T("status"), Catalog.T(s.Side == 0 ? "top" : "bottom"),
            s.Inning, s.Outs, s.Runs[0], s.Runs[1]);
        // The three base flags become the format arguments in base order.
        var bases = string.Format(Catalog.T("bases"), s.Bases.Select(b => (object)Catalog.T(b ? "occupied" : "empty")).ToArray());
        // Who acts comes from Legal: any pitching choice means the player pitches, "normal" means
        // the player bats, anything else means waiting.
        var next = state.Phase is "playing"
            ? Catalog.T(state.Legal.Any(x => x is "challenge" or "careful" or "pitchout") ? "yourPitch" : state.Legal.Contains("normal") ? "yourBat" : "waitingOpponent")
            : Catalog.T("phase_" + state.Phase);
        // The winner's name is added only when Winner is a valid seat index.
        if (state.Phase is "finished" && state.Winner >= 0 && state.Winner < state.Players.Length)
            next += " " + string.Format(Catalog.T("onlineWinner"), state.Players[state.Winner].Team);
        return $"{teams}. {line} {bases} {(s.FullGame ? string.Format(Catalog.T("count"), s.Balls, s.Strikes) : "")} {next}";
    }
    private void Render(TableState fresh)
    {
        if (closed) return;
        // initialize is captured before lastVersion changes; the play view is shown even when the
        // version is unchanged.
        var initialize = lastVersion < 0; table = fresh; lobby.Visibility = Visibility.Collapsed; play.Visibility = Visibility.Visible;
        if (fresh.Version == lastVersion) return;
        lastVersion = fresh.Version;
        // Events are taken in array order and lastSequence ends at the last one, so ascending
        // sequences are expected.
        var newEvents = fresh.Events.Where(e => e.Sequence > lastSequence).ToArray();
        var message = "";
        foreach (var play in newEvents)
        {
            var line = play.Result is "started" ? Catalog.T("newStarted")
                : play.Result is "forfeited" ? Catalog.T("onlineForfeitResult")
                : string.Format(Catalog.T("matchup"), Catalog.T(play.Pitch), Catalog.T(play.Action), Catalog.T(play.Result));
            if (play.Scored > 0) line += " " + string.Format(Catalog.T("scored"), play.Scored, Catalog.T(play.Side == 0 ? "away" : "home"));
            if (play.HalfEnded) line += " " + Catalog.T("halfEnd");
            history.Items.Add(line); lastSequence = play.Sequence;
            // Every new play is spoken, so two plays that arrive in one poll are both heard.
            message = message.Length == 0 ? line : message + " " + line;
        }
        // New plays start the turn delay, disable choices until paceTimer releases them, and sound
        // only the latest play.
        if (newEvents.Length is not 0)
        {
            nextActionAt = DateTime.UtcNow.AddSeconds(sounds.Preferences.TurnDelaySeconds);
            choices.IsEnabled = false; paceTimer.Start();
            var play = newEvents[^1];
            if (play.Result is "started")
                sounds.Play(["umpire_play_ball"]);
            else
                sounds.Play(GameSounds.Plan(play.Result, play.HalfEnded, play.Finished));
            history.ScrollIntoView(history.Items[history.Items.Count - 1]);
        }

        // If focus sat on a choice button that is about to be removed, focus moves to the first
        // new button instead of being lost.
        var preserved = Keyboard.FocusedElement as Button is { } previous && choices.Children.Contains(previous);
        choices.Children.Clear();
        // Join is hidden at an open table; forfeit asks for a Yes before sending.
        foreach (var action in fresh.Legal.Where(x => x is not "join")) Add(choices, action, async () =>
        {
            if (action == "forfeit" && MessageBox.Show(Catalog.T("forfeitConfirm"), Catalog.T("forfeit"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await Send(table!, action);
        });
        if (preserved) choices.Children.OfType<Button>().FirstOrDefault()?.Focus();
        var brief = fresh.Phase is "playing"
            ? string.Format(Catalog.T("briefOuts"), fresh.Match.Outs) + " "
                + (fresh.Match.FullGame ? string.Format(Catalog.T("count"), fresh.Match.Balls, fresh.Match.Strikes) : "")
                + " " + Catalog.T(fresh.Legal.Contains("normal") ? "yourBat" : fresh.Legal.Contains("challenge") ? "yourPitch" : "waitingOpponent")
            : Catalog.T("phase_" + fresh.Phase);
        // The first render, or any run, half-inning end, finish or forfeit, gets the full
        // description; other updates get the short one.
        var scoring = newEvents.Any(e => e.Scored > 0 || e.HalfEnded || e.Finished || e.Result == "forfeited");
        Say(message + " " + (initialize || scoring ? Describe(fresh) : brief));
    }

    private void Say(string message)
    {
        if (closed) return;
        status.Text = message;
        AutomationProperties.SetName(status, message);
        // The automation peer is fetched or created so LiveRegionChanged can be raised and screen
        // readers hear the new text.
        var peer = UIElementAutomationPeer.FromElement(status)
            ?? UIElementAutomationPeer.CreatePeerForElement(status);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void ShowHelp()
    {
        // Sounds stop so they do not play over the help text.
        sounds.Stop();
        var dialog = new Window { Owner = this, Title = Catalog.T("help"), Width = 650, Height = 540 };
        var content = new TextBox
        {
            Text = Catalog.T("onlineHelp") + "\n\n" + Catalog.T("helpText"), IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(12)
        };
        dialog.Content = content;
        dialog.ContentRendered += (_, _) => content.Focus();
        dialog.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Table state read from the server's JSON; a missing field keeps the default shown here.
    /// </summary>
    public sealed class TableState
    {
        public int Version { get; set; }
        public string Id { get; set; } = "";
        public string Owner { get; set; } = "";
        public string Format { get; set; } = "quick";
        public string Phase { get; set; } = "waiting";
        /// <summary>
        /// -1 means not seated; Winner -1 means no winner.
        /// </summary>
        public int YourSeat { get; set; } = -1;
        public int Winner { get; set; } = -1;
        public string[] Legal { get; set; } = [];
        public TeamInfo[] Players { get; set; } = [];
        public State Match { get; set; } = new();
        public PlayEvent[] Events { get; set; } = [];
    }

    public sealed class TeamInfo
    {
        public string Manager { get; set; } = "";
        public string Team { get; set; } = "";
    }

    public sealed class State
    {
        public int Side { get; set; }
        public int Outs { get; set; }
        public int Balls { get; set; }
        public int Strikes { get; set; }
        public bool FullGame { get; set; }
        public int Inning { get; set; } = 1;
        /// <summary>
        /// Indexed by side; Render names side 0 away and side 1 home.
        /// </summary>
        public int[] Runs { get; set; } = new int[2];
        public bool[] Bases { get; set; } = new bool[3];
    }

    public sealed class PlayEvent
    {
        public long Sequence { get; set; }
        public int Side { get; set; }
        public int Scored { get; set; }
        public bool HalfEnded { get; set; }
        public bool Finished { get; set; }
        public string Result { get; set; } = "";
        public string Pitch { get; set; } = "";
        public string Action { get; set; } = "";
    }
}
