/*
 * Runs the lobby's main menu window. Choosing an entry starts a module process beside the lobby,
 * opens the single players-and-messages window, or shows the support dialog. A per-instance named
 * event, passed to each module, lets a module's shortcut bring up the Messages tab. A 15-second
 * timer polls the social service and plays sound cues for what changed since the previous
 * successful check. Announce puts short results in a polite live region at the bottom of the
 * window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CydeNor.Social;
using TorveLia.Trucker.Client;

namespace CydeNor;

/// <summary>
/// The lobby's main menu: starts the modules beside it, opens players and messages and support,
/// hosts the modules' messages shortcut and plays the social sounds.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly Uri server;
    private readonly string account, token;
    private readonly SocialApi social;
    private readonly TwilightApiClient support;
    /// <summary>
    /// The "Local\" prefix keeps the event in the current session's namespace, and the fresh Guid
    /// gives each lobby instance its own name; modules receive this name in their launch arguments.
    /// </summary>
    private readonly string messagesHost = $@"Local\CydeNor.Messages.{Guid.NewGuid():N}";
    private readonly EventWaitHandle messagesSignal;
    private readonly RegisteredWaitHandle messagesWait;
    /// <summary>
    /// Used as the "since" time of the first notifications check, before any snapshot exists.
    /// </summary>
    private readonly long startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly DispatcherTimer notifications = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly ListBox menu = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private SocialWindow? socialWindow;
    private SocialNotificationSnapshot? lastSnapshot;
    /// <summary>
    /// Set while a notifications request is in flight, so a tick that arrives meanwhile returns at
    /// once instead of overlapping it.
    /// </summary>
    private bool checking;

    public MainWindow(HttpClient http, Uri server, string email, string account, string token)
    {
        this.server = server;
        this.account = account;
        this.token = token;
        social = new SocialApi(http);
        support = new TwilightApiClient(http, email);
        Title = "CydeNor";
        Width = 520;
        Height = 420;
        // Entries with a GameDefinition start a module; the two without one are matched by Id in
        // Open.
        menu.ItemsSource = new[]
        {
            new MainMenuItem("fairway", "Fairway", "Solo golf.", "Nine holes, played alone.", new GameDefinition("CydeNor.Fairway.exe", false)),
            new MainMenuItem("dice-baseball", "Dice Baseball", "Baseball decided by dice.", "Practice against the computer or play online.", new GameDefinition("CydeNor.DiceBaseball.exe", true)),
            new MainMenuItem("word-yahtzee", "Word Yahtzee", "Spell words from letter dice.", "A local game or online play.", new GameDefinition("CydeNor.WordYahtzee.exe", true)),
            new MainMenuItem("social", "Players and messages", "Favorites, requests and direct messages.", ""),
            new MainMenuItem("support", "Support", "Send a support ticket.", "")
        };
        // The entry's combined description is its spoken name; the visible text stays silent.
        var text = new FrameworkElementFactory(typeof(MenuItemDisplayText));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainMenuItem.Name)));
        menu.ItemTemplate = new DataTemplate { VisualTree = text };
        // Each container's automation name is bound to the item's AccessibleDescription, so a
        // screen reader speaks that instead of the displayed Name.
        menu.ItemContainerStyle = new Style(typeof(ListBoxItem)) { Setters = { new Setter(AutomationProperties.NameProperty, new Binding(nameof(MainMenuItem.AccessibleDescription))) } };
        AutomationProperties.SetName(menu, "CydeNor main menu");
        // Enter and double-click both go through Open, which acts on the current selection.
        menu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Open(); } };
        menu.MouseDoubleClick += (_, _) => Open();
        var root = new DockPanel { Margin = new Thickness(16) };
        // Polite means a screen reader reads a status change after its current speech rather than
        // interrupting it.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(menu);
        Content = root;
        // A module's Ctrl+Shift+M sets this event; the lobby then opens its Messages tab.
        messagesSignal = new EventWaitHandle(false, EventResetMode.AutoReset, messagesHost);
        // The wait callback runs on a thread-pool thread, so it marshals to the dispatcher before
        // touching windows. An infinite timeout and executeOnlyOnce false keep it armed for every
        // signal. Because the event auto-resets, each Set produces one callback.
        messagesWait = ThreadPool.RegisterWaitForSingleObject(messagesSignal, (_, _) => Dispatcher.BeginInvoke(() => OpenSocial(SocialTab.Messages)), null, Timeout.Infinite, false);
        notifications.Tick += async (_, _) => await CheckNotifications();
        // Selects the first entry and focuses its container. If that container has not been
        // generated yet, focus falls back to the list. Polling starts only once the window has
        // loaded.
        Loaded += (_, _) => { menu.SelectedIndex = 0; ((menu.ItemContainerGenerator.ContainerFromIndex(0) as UIElement) ?? menu).Focus(); notifications.Start(); };
        // Unregisters the wait before disposing the event, so the callback is not left waiting on
        // a closed handle.
        Closed += (_, _) => { notifications.Stop(); messagesWait.Unregister(null); messagesSignal.Dispose(); };
    }

    private void Open()
    {
        if (menu.SelectedItem is not MainMenuItem item) return;
        // A game entry takes priority; only entries without a game are matched by Id, and any
        // other Id does nothing.
        if (item.Game is { } game) StartModule(item, game);
        else if (item.Id == "social") OpenSocial(SocialTab.Online);
        else if (item.Id == "support") new SupportWindow(support) { Owner = this }.ShowDialog();
    }

    /// <summary>Starts the module from beside the lobby with the messages host, and for online play the session handoff and server.</summary>
    private void StartModule(MainMenuItem item, GameDefinition game)
    {
        // The program path is resolved against the lobby's own directory, not the working
        // directory.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, game.Program)) { UseShellExecute = false };
        // Every module gets the messages host, offline ones included, so the shortcut works in all
        // of them.
        start.ArgumentList.Add(ModuleMessagesShortcut.Argument + messagesHost);
        if (game.Online)
        {
            // Online modules also get the session handoff built from the token and host name, plus
            // the server address.
            start.ArgumentList.Add(UnifiedSessionHandoff.WriteLaunchArgument(token, messagesHost));
            start.ArgumentList.Add("--server=" + server);
        }
        // Only the Process handle is disposed; the started module keeps running. A missing or
        // unstartable program raises Win32Exception or IOException, which becomes a status message
        // instead of escaping.
        try { Process.Start(start)?.Dispose(); Announce($"Starting {item.Name}."); }
        catch (Exception exception) when (exception is Win32Exception or IOException) { Announce($"{item.Name} could not be started: {exception.Message}"); }
    }

    private void OpenSocial(SocialTab tab)
    {
        // At most one social window exists: a second request switches the open window's tab
        // instead of creating another.
        if (socialWindow is not null) { socialWindow.OpenTab(tab); return; }
        socialWindow = new SocialWindow(this, social, account, tab, SocialSounds.PresenceEnabled(account), enabled => SocialSounds.SavePresencePreference(account, enabled));
        // Clearing the field on close lets the next request build a fresh window.
        socialWindow.Closed += (_, _) => socialWindow = null;
        socialWindow.Show();
        socialWindow.Activate();
    }

    /// <summary>Asks the social service what changed since the last check and plays its cues; a failed check waits for the next.</summary>
    private async Task CheckNotifications()
    {
        if (checking) return;
        checking = true;
        try
        {
            // Asks for changes since the last successful snapshot's CheckedMs, or since startup on
            // the first check.
            var snapshot = await social.NotificationsAsync(lastSnapshot?.CheckedMs ?? startedMs);
            var cues = snapshot.CuesSince(lastSnapshot, SocialSounds.PresenceEnabled(account));
            // The snapshot is stored only after the request succeeds, so a failed check leaves the
            // previous since-time and the next tick asks again from there.
            lastSnapshot = snapshot;
            SocialSounds.Play(cues.Message, cues.SignedIn, cues.SignedOut);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException) { }
        finally { checking = false; }
    }

    private void Announce(string message)
    {
        status.Text = message;
        // Raising LiveRegionChanged makes a screen reader announce the new text; when no peer is
        // created, only the text changes.
        UIElementAutomationPeer.CreatePeerForElement(status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
