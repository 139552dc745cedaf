/*
 * Builds the Trucker client's main window, with main tabs and a Settings tab holding its own
 * subcategory tabs. ApplySnapshot fills and enables every control from one LiveSnapshot, deciding
 * whether jobs, Pass spending and trip completion are offered. Many public static methods hold the
 * client's rules for sounds, focus, chat, waits and text; they take plain values, so the behavior
 * check can call them without a live window. The audit methods select sections by tab title and
 * apply snapshots directly.
 */
namespace TorveLia.Trucker.Client;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

/// <summary>
/// The Trucker client's main window: main tabs with their subcategories, filled from the server's
/// LiveSnapshot, and the static rules that the behavior check names.
/// </summary>
internal sealed class TruckerForm : Form
{
    /// <summary>
    /// FormatTripStatus strips this sentence from the summary and then adds it back, so it appears
    /// at most once.
    /// </summary>
    private const string ArrivalReachedText = "Arrival time reached. Ready to complete.";
    /// <summary>
    /// The job list shows at most this many jobs from a snapshot, however many the server sends.
    /// </summary>
    private const int MaximumJobsShown = 12;
    /// <summary>
    /// Only "Settings" is registered, so only that main tab has subcategories to select.
    /// </summary>
    private readonly Dictionary<string, TabControl> subcategoryTabs = new();
    private readonly TextBox garageRepair = ReadOnlyText();
    private readonly Label status = new() { AutoSize = true, AccessibleName = "Status" };
    private readonly NativePercentageTrackBar soundVolume = new() { Minimum = 0, Maximum = 100, TickFrequency = 10, Value = 80, AccessibleName = "Sound volume" };

    /// <summary>
    /// A null preferences object becomes defaults, which leave public chat off.
    /// </summary>
    public TruckerForm(ClientPreferences? preferences)
    {
        Preferences = preferences ?? new ClientPreferences();
        Text = "Trucker";
        Width = 760;
        Height = 560;
        MainTabs.Dock = DockStyle.Fill;
        Controls.Add(MainTabs);
        status.Dock = DockStyle.Bottom;
        Controls.Add(status);
        // A row with an empty caption adds its control with no label above it, as for buttons and
        // check boxes that carry their own text.
        Page(MainTabs, "Dashboard", ("Current trip", CurrentTripControl), ("Active wait", ActiveWaitControl),
            ("Passes to spend", PassAmountControl), ("", PassConfirmationControl), ("", SpendPassesControl), ("", CompleteTripControl));
        Page(MainTabs, "Available Jobs", ("Job board", JobsSummaryControl), ("Jobs", JobsControl),
            ("", ReviewJobControl), ("", CargoCoverageControl), ("", AcceptJobControl));
        Page(MainTabs, "Garage", ("Required repair", garageRepair));
        // Created with no rows, so Page adds no layout; the subcategory TabControl fills the page
        // instead.
        var settings = Page(MainTabs, "Settings");
        var categories = new TabControl { Dock = DockStyle.Fill };
        settings.Controls.Add(categories);
        subcategoryTabs["Settings"] = categories;
        Page(categories, "Account", ("Email", EmailControl), ("Password", PasswordControl), ("", KeepSignedInControl), ("", SignInControl));
        Page(categories, "Sound", ("Sound volume", soundVolume));
        Page(categories, "Support", ("Message", SupportMessageControl), ("", SendSupportReportControl));
        // Each change updates the accessible value and the status line; for example, a value of 60
        // gives "Sound volume 60 percent."
        soundVolume.ValueChanged += (_, _) =>
        {
            soundVolume.NotifyAccessibilityValueChange();
            Announce(SoundVolumeAnnouncement(soundVolume.Value));
        };
    }

    public ClientPreferences Preferences { get; }
    public TabControl MainTabs { get; } = new();
    public IReadOnlyDictionary<string, TabControl> SubcategoryTabs => subcategoryTabs;
    public TextBox EmailControl { get; } = new() { AccessibleName = "Email" };
    public TextBox PasswordControl { get; } = new() { UseSystemPasswordChar = true, AccessibleName = "Password" };
    public CheckBox KeepSignedInControl { get; } = new() { Text = "Keep me signed in", AutoSize = true };
    public Button SignInControl { get; } = new() { Text = "Sign in", AutoSize = true };
    public TextBox SupportMessageControl { get; } = new() { Multiline = true, Height = 120, Width = 420, AccessibleName = "Support message" };
    public Button SendSupportReportControl { get; } = new() { Text = "Send support report", AutoSize = true };
    public TextBox CurrentTripControl { get; } = ReadOnlyText();
    public TextBox ActiveWaitControl { get; } = ReadOnlyText();
    public ComboBox PassAmountControl { get; } = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Passes to spend" };
    public CheckBox PassConfirmationControl { get; } = new() { Text = "Confirm spending Passes", AutoSize = true };
    public Button SpendPassesControl { get; } = new() { Text = "Spend Passes", AutoSize = true };
    public Button CompleteTripControl { get; } = new() { Text = "Complete trip", AutoSize = true };
    public TextBox JobsSummaryControl { get; } = ReadOnlyText();
    public ListBox JobsControl { get; } = new() { Width = 600, Height = 200, AccessibleName = "Available jobs" };
    public Button ReviewJobControl { get; } = new() { Text = "Review job", AutoSize = true };
    public CheckBox CargoCoverageControl { get; } = new() { Text = "Buy cargo coverage", AutoSize = true };
    public Button AcceptJobControl { get; } = new() { Text = "Accept job", AutoSize = true };

    public static TimeSpan BackgroundAlertTestDelay { get; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// First throws if no tab has the given title. For a main tab without subcategories, subTab is
    /// ignored.
    /// </summary>
    public void SelectSectionForBehaviorAudit(string mainTab, string subTab)
    {
        MainTabs.SelectedTab = MainTabs.TabPages.Cast<TabPage>().First(page => page.Text == mainTab);
        if (subcategoryTabs.TryGetValue(mainTab, out var tabs))
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(page => page.Text == subTab);
    }

    /// <summary>
    /// Gives the behavior check a way to call the private ApplySnapshot.
    /// </summary>
    public void ApplySnapshotForBehaviorAudit(LiveSnapshot snapshot) => ApplySnapshot(snapshot);

    /// <summary>Fills and enables every control in place; the selected tabs never change.</summary>
    private void ApplySnapshot(LiveSnapshot snapshot)
    {
        // The sign-in controls work only while signed out, and support only while signed in.
        EmailControl.Enabled = PasswordControl.Enabled = KeepSignedInControl.Enabled = SignInControl.Enabled = !snapshot.SignedIn;
        SupportMessageControl.Enabled = SendSupportReportControl.Enabled = snapshot.SignedIn;
        // A countdown or ready sentence is added only during an active trip with a known arrival;
        // otherwise the summary is shown as sent.
        CurrentTripControl.Text = snapshot.HasActiveTrip && snapshot.ArrivalAt is not null
            ? FormatTripStatus(snapshot.TripSummary, snapshot.ArrivalAt, DateTimeOffset.Now).Text
            : snapshot.TripSummary;
        var wait = snapshot.Wait;
        // The wait's end is shown as a local short time ("t").
        ActiveWaitControl.Text = wait is null ? "No active wait." : $"{wait.Description}. Ends {DateTimeOffset.Parse(wait.FinishesAt, CultureInfo.InvariantCulture).ToLocalTime():t}. Clearing it costs {wait.PassCost} Passes.";
        PassAmountControl.Items.Clear();
        // The only choice offered is the wait's full PassCost, and only when the balance covers
        // it. For example, a cost of 3 with a balance of 5 adds "3 Passes", while a balance of 2
        // leaves the list empty and disables all three Pass controls.
        if (wait is not null && wait.PassCost > 0 && wait.PassCost <= snapshot.PassBalance) PassAmountControl.Items.Add($"{wait.PassCost} Passes");
        if (PassAmountControl.Items.Count > 0) PassAmountControl.SelectedIndex = 0;
        PassAmountControl.Enabled = PassConfirmationControl.Enabled = SpendPassesControl.Enabled = PassAmountControl.Items.Count > 0;
        var repair = snapshot.Garage.RequiredRepair;
        garageRepair.Text = RepairSummaryText(snapshot.Garage);
        // No announcement is tracked here, so both announcement flags are false; a required repair
        // alone blocks completion.
        CompleteTripControl.Enabled = CanAttemptTripCompletion(snapshot.HasActiveTrip, snapshot.TripReady, false, false, repair is not null);
        JobsControl.Items.Clear();
        // Reasons are checked in order: a required repair wins over an active trip, which wins
        // over an active wait.
        string? block = repair is not null ? $"Required repair: {repair.Name}. Visit the Garage before taking a job."
            : snapshot.HasActiveTrip ? "Jobs are unavailable during an active trip."
            : wait is not null ? "Jobs are unavailable until the active wait ends." : null;
        // The list stays readable even when blocked: it then holds the one reason.
        if (block is not null) JobsControl.Items.Add(block);
        else foreach (var job in snapshot.Jobs.Take(MaximumJobsShown)) JobsControl.Items.Add(job);
        JobsControl.Enabled = true;
        // Selects the first entry, which is either the block reason or the first job.
        if (JobsControl.Items.Count > 0) JobsControl.SelectedIndex = 0;
        // A repair gets its own wording, with the repair name lower-cased; for example, "Brakes"
        // gives "your truck requires brakes repair."
        JobsSummaryControl.Text = repair is not null ? $"Jobs are blocked: your truck requires {repair.Name.ToLowerInvariant()} repair."
            : block is not null ? block
            : JobsControl.Items.Count == 0 ? "No jobs are available from this city right now."
            : $"Showing {JobsControl.Items.Count} suggested jobs from this city. The job board shows a limited selection at a time.";
        // Review, coverage and accept are enabled only when the list holds real jobs.
        AcceptJobControl.Enabled = ReviewJobControl.Enabled = CargoCoverageControl.Enabled = block is null && JobsControl.Items.Count > 0;
        Announce(snapshot.Status);
    }

    /// <summary>
    /// The accessible name is set to the same text, so a screen reader reads the new status.
    /// </summary>
    private void Announce(string text)
    {
        status.Text = text;
        status.AccessibleName = text;
    }

    /// <summary>
    /// Read-only, multi-line boxes 600 by 48 pixels, used for summaries.
    /// </summary>
    private static TextBox ReadOnlyText() => new() { ReadOnly = true, Multiline = true, Width = 600, Height = 48 };

    /// <summary>
    /// Lays the rows out top to bottom, with each caption's label above its control. A page with no
    /// rows gets no layout, which leaves room for other content.
    /// </summary>
    private static TabPage Page(TabControl tabs, string title, params (string Caption, Control Control)[] rows)
    {
        var page = new TabPage(title);
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, WrapContents = false };
        foreach (var (caption, control) in rows)
        {
            if (caption.Length > 0) layout.Controls.Add(new Label { Text = caption, AutoSize = true });
            layout.Controls.Add(control);
        }
        if (rows.Length > 0) page.Controls.Add(layout);
        tabs.TabPages.Add(page);
        return page;
    }

    /// <summary>
    /// After a Pass spend, the staffing-completed case also plays the dispatch cue, as a third
    /// sound after the wait ends.
    /// </summary>
    public static IReadOnlyList<string> PassCompletionSoundSequence(bool temporaryLoadingStaffingCompleted) =>
        temporaryLoadingStaffingCompleted ? new[] { "spend", "waitEnd", "dispatch" } : new[] { "spend", "waitEnd" };

    /// <summary>The delivery horn always plays first.</summary>
    public static IReadOnlyList<string> TripCompletionSoundSequence(string kind) =>
        kind == "delivery" ? new[] { "delivery" } : new[] { "delivery", kind };

    /// <summary>
    /// The wording depends only on whether the accepted job needs loading staffing.
    /// </summary>
    public static string JobAcceptanceAnnouncement(bool requiresLoadingStaffing) =>
        requiresLoadingStaffing ? "Job accepted. Loading delay active." : "Job accepted. Trip started.";

    /// <summary>A job with a loading delay lands on the Pass control; otherwise on the trip.</summary>
    public static Control AcceptedJobFocusTarget(bool requiresLoadingStaffing, bool loadingStaffingCompleted, Control delayedFocus, Control tripFocus) =>
        requiresLoadingStaffing ? delayedFocus : tripFocus;

    /// <summary>
    /// A following wait comes first. Next, a loading delay with an active trip goes back to the
    /// trip, and repair or maintenance goes to the garage. Anything else goes to jobs; for example,
    /// a finished "repair" with no following wait gives "garage".
    /// </summary>
    public static string CompletedWaitDestination(string waitType, bool hasFollowingWait, bool hasActiveTrip) =>
        hasFollowingWait ? "wait"
        : waitType == "loading_delay" && hasActiveTrip ? "trip"
        : waitType is "repair" or "maintenance" ? "garage"
        : "jobs";

    /// <summary>
    /// Returns an empty list when the player is in no company and has not opted in.
    /// </summary>
    public static IReadOnlyList<string> AvailableChatChannels(bool companyMember, bool publicChatOptIn)
    {
        var channels = new List<string>();
        if (companyMember) channels.Add("company");
        if (publicChatOptIn) channels.Add("global");
        return channels;
    }

    /// <summary>
    /// Shift+Enter does not send, so it is left to the text box.
    /// </summary>
    public static bool ShouldSendChatFromKey(Keys key, bool shiftPressed) => key == Keys.Enter && !shiftPressed;

    public static string ChatNotificationText(string channel, ClientChatMessage message, int count, bool summarizeFullMessage)
    {
        // For example, a count of 3 on "company" gives "3 new company chat messages. Latest is
        // from" followed by the sender.
        var head = count == 1 ? $"New {channel} chat message from {message.Sender}." : $"{count} new {channel} chat messages. Latest is from {message.Sender}.";
        // Line breaks inside a message are read as single spaces.
        var body = string.Join(" ", message.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()));
        return summarizeFullMessage ? $"{head} {body}" : head;
    }

    /// <summary>
    /// Records compare by value, so the lists match only with equal messages in the same order.
    /// </summary>
    public static bool ChatMessageListsMatch(IReadOnlyList<ClientChatMessage> shown, IReadOnlyList<ClientChatMessage> received) =>
        shown.SequenceEqual(received);

    public static string RepairSummaryText(GarageSnapshot garage)
    {
        if (garage.RequiredRepair is not { } repair) return "No repair is currently required.";
        // Cents become dollars with two decimals; for example, 12550 gives "125.50".
        var cost = (repair.CostCents / 100m).ToString("N2", CultureInfo.InvariantCulture);
        // Trailing periods are trimmed from the description before one is added, so a description
        // ending in "." is not doubled.
        return $"{repair.Name} is required. Cost: ${cost}. Repair time: {repair.Minutes} minutes. {repair.Description.TrimEnd('.')}.";
    }

    /// <summary>
    /// A user close hides the window to the notification area when the tray is supported and no
    /// explicit Exit was requested.
    /// </summary>
    public static bool ShouldHideOnUserClose(bool supportsBackgroundTray, bool exitRequested, CloseReason closeReason) =>
        closeReason == CloseReason.UserClosing && !exitRequested && supportsBackgroundTray;

    /// <summary>
    /// In-app announcements need tray support and a window in the Normal state.
    /// </summary>
    public static bool ShouldAnnounceNotificationInApp(bool supportsBackgroundTray, FormWindowState windowState) =>
        supportsBackgroundTray && windowState == FormWindowState.Normal;

    /// <summary>Adds the countdown, or once the arrival has passed, the ready sentence exactly once.</summary>
    public static TripStatus FormatTripStatus(string text, string arrivalAtIso, DateTimeOffset now)
    {
        // Removes a ready sentence the summary may already end with, so it is never repeated.
        var baseText = text.EndsWith(ArrivalReachedText, StringComparison.Ordinal) ? text.Substring(0, text.Length - ArrivalReachedText.Length).TrimEnd() : text;
        var remaining = DateTimeOffset.Parse(arrivalAtIso, CultureInfo.InvariantCulture) - now;
        // An arrival at or before now returns ArrivalReached true with the ready sentence.
        if (remaining <= TimeSpan.Zero) return new TripStatus(true, $"{baseText} {ArrivalReachedText}".Trim());
        // Rounds up, so 1.2 seconds left reads as 2 seconds. For example, 3725 seconds gives "1
        // hour, 2 minutes, 5 seconds remaining."
        var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        // Zero units are dropped, so 3600 seconds gives just "1 hour"; the plural is used for
        // every count except 1.
        var parts = new[] { (seconds / 3600, "hour"), (seconds / 60 % 60, "minute"), (seconds % 60, "second") }
            .Where(part => part.Item1 > 0).Select(part => $"{part.Item1} {part.Item2}{(part.Item1 == 1 ? "" : "s")}");
        return new TripStatus(false, $"{baseText} {string.Join(", ", parts)} remaining.".Trim());
    }

    /// <summary>
    /// Completion needs an active trip that the server marks ready, with no pending or blocked
    /// announcement and no required repair.
    /// </summary>
    public static bool CanAttemptTripCompletion(bool hasActiveTrip, bool serverReady, bool announcementPending, bool announcementBlocked, bool repairRequired) =>
        hasActiveTrip && serverReady && !announcementPending && !announcementBlocked && !repairRequired;

    /// <summary>An unreadable arrival is left to the server to judge.</summary>
    public static bool IsKnownTripStillTraveling(string arrivalAtIso, DateTimeOffset now) =>
        DateTimeOffset.TryParse(arrivalAtIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var arrival) && arrival > now;

    /// <summary>
    /// The same text is announced each time the sound volume changes.
    /// </summary>
    public static string SoundVolumeAnnouncement(int percent) => $"Sound volume {percent} percent.";

    /// <summary>The loading wait of the same trip has ended while the trip goes on.</summary>
    public static bool IsLoadingToDrivingTransition(ClientWait? previousWait, string tripId, LiveSnapshot snapshot) =>
        previousWait is not null && snapshot.HasActiveTrip && snapshot.TripId == tripId && snapshot.Wait is null;

    /// <summary>
    /// A claimed deal shows its reason or a default sentence. An available deal shows its end as a
    /// local full date and time. Any other deal shows its reason or a default sentence.
    /// </summary>
    public static string WeeklyDealSummary(WeeklyDealSnapshot deal)
    {
        var state = deal.Claimed ? deal.UnavailableReason ?? "You have already taken this deal."
            : deal.Available ? $"Available until {DateTimeOffset.Parse(deal.EndsAt, CultureInfo.InvariantCulture).ToLocalTime():f}."
            : deal.UnavailableReason ?? "This deal is not available.";
        return $"{deal.Title}. {deal.Description} Costs {deal.PassCost} Trucker Passes. {state}";
    }

    /// <summary>
    /// Skips the wait already being refreshed, and counts a wait as finished once FinishesAt is at
    /// or before now.
    /// </summary>
    public static bool ShouldRefreshFinishedWait(ClientWait wait, string? refreshingWaitId, DateTimeOffset now) =>
        wait.Id != refreshingWaitId && DateTimeOffset.Parse(wait.FinishesAt, CultureInfo.InvariantCulture) <= now;

    /// <summary>Opens the page in the default browser; a launch failure comes back instead of escaping.</summary>
    public static bool TryLaunchExternalLink(string url, Action<ProcessStartInfo> launcher, out Exception? failure)
    {
        // The launcher receives the start info, with shell execute set so the default browser
        // opens the URL. Exceptions of the three listed types are returned through failure; any
        // others propagate.
        try
        {
            launcher(new ProcessStartInfo(url) { UseShellExecute = true });
            failure = null;
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            failure = exception;
            return false;
        }
    }
}
