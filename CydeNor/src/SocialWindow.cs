/*
 * A WPF window, built entirely in code, that shows the viewer's online players, favorites,
 * requests, blocks and direct messages on four tabs backed by SocialApi calls. Buttons, tab
 * switches, conversation selection and a ten-second timer all pass their work through Run, which
 * holds a one-slot semaphore so server operations never overlap and reports failures in a status
 * line that screen readers announce. Refresh reloads whichever tab is selected. On the messages
 * tab it then calls LoadMessages, which tracks the shown conversation, its current page and
 * whether an older page is on screen. The closed flag stops new work and discards results that
 * arrive after the window closes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CydeNor.Social;

namespace CydeNor;

sealed class SocialWindow : Window {
    private readonly SocialApi api;
    private readonly string viewer;
    private readonly TabControl tabs = new();
    private readonly ListBox online = NamedList("Online players");
    private readonly ListBox favorites = NamedList("Favorites");
    private readonly ListBox requests = NamedList("Favorites requests");
    private readonly ListBox blocked = NamedList("Blocked players");
    private readonly ListBox conversations = NamedList("Conversations and favorites");
    private readonly ListBox history = NamedList("Message history");
    /// <summary>
    /// Stays disabled until LoadMessages sees a selected conversation whose player is a current
    /// favorite.
    /// </summary>
    private readonly TextBox draft = new() { MaxLength = 500, IsEnabled = false };
    private readonly Button older;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// One slot; user actions wait for it, while timer ticks skip a tick instead of queueing behind
    /// it.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    /// <summary>
    /// The last loaded page; history items are built from its Messages in the same order, so a
    /// history index also indexes this array.
    /// </summary>
    private MessagePage? page;
    /// <summary>
    /// Account id whose history is on screen; when the selection moves to another id, the draft,
    /// page and older-page state are reset.
    /// </summary>
    private string? displayedConversation;
    /// <summary>
    /// replacingConversations mutes the conversation SelectionChanged handler while Refresh swaps
    /// the list; viewingOlder keeps timer refreshes from replacing an older page with the latest
    /// one.
    /// </summary>
    private bool replacingConversations, closed, viewingOlder;

    public SocialWindow(Window owner, SocialApi api, string viewer, SocialTab tab, bool favoriteSounds, Action<bool> setFavoriteSounds) {
        Owner = owner;
        this.api = api;
        this.viewer = viewer;
        Title = "Lantern Hall players and messages";
        Width = 760;
        Height = 555;
        MinWidth = 600;
        MinHeight = 445;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // An empty Binding binds to the whole item, which here is the formatted message string,
        // and wrapping lets long messages span several lines.
        FrameworkElementFactory factory = new(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new Binding());
        factory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        history.ItemTemplate = new() { VisualTree = factory };
        // Without a horizontal scrollbar the items get the list's width, which is what makes the
        // wrapping take effect.
        ScrollViewer.SetHorizontalScrollBarVisibility(history, ScrollBarVisibility.Disabled);
        DockPanel root = new() { Margin = new Thickness(16) };
        Content = root;
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        Button close = new() { Content = "_Close", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 6, 0, 0) };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(tabs);
        // Previewing the key at window level closes on Escape even when a focused child would
        // otherwise handle it.
        PreviewKeyDown += (_, e) => {
            if (e.Key != Key.Escape) {
                return;
            }
            e.Handled = true;
            Close();
        };
        AddTab("_Online users", ListPanel(online,
            Button("_Add to Favorites", () => Change(online, "request", "Favorites request sent.")),
            Button("_Block", () => Change(online, "block", "Player blocked."))));
        DockPanel favoritesPanel = new();
        CheckBox presenceSounds = new() {
            Content = "Play a sound when a favorite signs _in or out",
            IsChecked = favoriteSounds,
            Margin = new(0, 0, 0, 8)
        };
        AutomationProperties.SetHelpText(presenceSounds, "Plays a rising sound for sign-in and a falling sound for sign-out.");
        // Saving runs synchronously, and only IO and access errors are caught; the box is flipped
        // back so it matches the stored setting.
        presenceSounds.Click += (_, _) => {
            bool enabled = presenceSounds.IsChecked.GetValueOrDefault();
            try {
                setFavoriteSounds(enabled);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                presenceSounds.IsChecked = !enabled;
                Announce("The Favorites sound setting could not be saved.");
            }
        };
        DockPanel.SetDock(presenceSounds, Dock.Top);
        favoritesPanel.Children.Add(presenceSounds);
        favoritesPanel.Children.Add(ListPanel(favorites,
            Button("_Message", OpenFavoriteConversation),
            Button("_Remove favorite", () => Change(favorites, "remove", "Favorite removed.")),
            Button("_Block", () => Change(favorites, "block", "Player blocked."))));
        AddTab("_Favorites", favoritesPanel);
        AddTab("_Requests and blocks", Columns(
            ListPanel(requests,
                Button("_Add", () => Change(requests, "accept", "Player added to Favorites.", true)),
                Button("_Block", () => Change(requests, "block", "Player blocked.")),
                Button("_Dismiss", () => Change(requests, "remove", "Request removed."))),
            ListPanel(blocked, Button("_Unblock", () => Change(blocked, "unblock", "Player unblocked.")))));
        DockPanel messages = new();
        StackPanel composer = new();
        DockPanel.SetDock(composer, Dock.Bottom);
        messages.Children.Add(composer);
        composer.Children.Add(new Label { Content = "Write a _message", Target = draft });
        composer.Children.Add(draft);
        composer.Children.Add(Button("_Send", SendMessage));
        WrapPanel historyButtons = new();
        // Starts disabled; LoadMessages enables it only when a loaded page reports HasMore.
        older = Button("_Older messages", () => Run(() => LoadMessages(olderPage: true)));
        older.IsEnabled = false;
        historyButtons.Children.Add(older);
        historyButtons.Children.Add(Button("Erase selected _message", EraseSelectedMessage));
        historyButtons.Children.Add(Button("_Latest messages", () => Run(() => LoadMessages(true))));
        DockPanel.SetDock(historyButtons, Dock.Bottom);
        messages.Children.Add(historyButtons);
        messages.Children.Add(new GroupBox { Header = "Message history", Content = history });
        AddTab("Direct _Messages", Columns(
            ListPanel(conversations, Button("_Erase conversation", ClearConversation)), messages, 2));
        // Tab indexes and SocialTab values are cast both ways, so the order of the AddTab calls
        // must match the enum order used by Refresh.
        tabs.SelectedIndex = (int)tab;
        tabs.SelectionChanged += (_, e) => {
            // SelectionChanged is a routed event that also bubbles up from the list boxes inside
            // the tabs, so only events raised by the TabControl itself trigger a refresh.
            if (ReferenceEquals(e.Source, tabs)) {
                _ = Run(Refresh);
            }
        };
        conversations.SelectionChanged += (_, _) => {
            if (!replacingConversations) {
                _ = Run(() => LoadMessages(true));
            }
        };
        // Timer refreshes are silent and are dropped when another operation holds the semaphore.
        timer.Tick += (_, _) => _ = Run(Refresh, reportError: false);
        // The timer starts only after the first refresh finishes, and not at all if the window
        // closed during that refresh.
        Loaded += async (_, _) => {
            tabs.Focus();
            await Run(Refresh);
            if (!closed) {
                timer.Start();
            }
        };
        Closed += (_, _) => {
            closed = true;
            timer.Stop();
        };
    }

    /// <summary>
    /// Selecting a different tab refreshes it through the SelectionChanged handler; reselecting the
    /// current tab only focuses and activates the window.
    /// </summary>
    public void OpenTab(SocialTab tab) {
        tabs.SelectedIndex = (int)tab;
        tabs.Focus();
        Activate();
    }

    /// <summary>
    /// The tab is captured before the first await, and results are dropped if the user switched
    /// tabs or closed the window while relationships were loading.
    /// </summary>
    private async Task Refresh() {
        SocialTab tab = (SocialTab)tabs.SelectedIndex;
        SocialPlayer[] relationships = await api.RelationshipsAsync();
        if (closed || tab != (SocialTab)tabs.SelectedIndex) {
            return;
        }
        switch (tab) {
            case SocialTab.Online:
                SocialPlayer[] players = await api.OnlineAsync();
                // A duplicate AccountId makes ToDictionary throw; Run catches that and shows its
                // message in the status line.
                var states = relationships.ToDictionary(player => player.AccountId, player => player.State);
                // Online players get their relationship state, or null when they have none, so
                // Change can tell favorites and sent requests apart; blocked players are hidden.
                ReplacePlayers(online, players.Select(player => player with {
                    State = states.GetValueOrDefault(player.AccountId)
                }).Where(player => player.State != "blocked"));
                break;
            case SocialTab.Favorites:
                ReplacePlayers(favorites, relationships.Where(player => player.State == "favorite"));
                break;
            case SocialTab.Requests:
                ReplacePlayers(requests, relationships.Where(player => player.State is "received" or "sent"));
                ReplacePlayers(blocked, relationships.Where(player => player.State == "blocked"));
                break;
            case SocialTab.Messages:
                Dictionary<string, SocialPlayer> currentFavorites = relationships.Where(player => player.State == "favorite")
                    .ToDictionary(player => player.AccountId);
                SocialPlayer[] conversationsList = await api.ConversationsAsync();
                // ReplacePlayers can change the selection, and this flag stops that from queueing
                // a second message load, since LoadMessages is awaited explicitly below.
                replacingConversations = true;
                try {
                    // Every live favorite remains messageable even before its first transcript exists.
                    ReplacePlayers(conversations, conversationsList
                        .Select(player => currentFavorites.GetValueOrDefault(player.AccountId) ?? player)
                        .Concat(currentFavorites.Values)
                        .DistinctBy(player => player.AccountId));
                }
                finally {
                    replacingConversations = false;
                }
                await LoadMessages();
                break;
        }
    }

    /// <summary>
    /// Records compare by value, so an unchanged list keeps its ItemsSource and selection
    /// untouched. Otherwise the old selection is found again by AccountId, and FindIndex returning
    /// -1 clears it when that player is gone.
    /// </summary>
    private static void ReplacePlayers(ListBox list, IEnumerable<SocialPlayer> players) {
        SocialPlayer[] visible = [.. players];
        string? selected = (list.SelectedItem as SocialPlayer)?.AccountId;
        if (list.ItemsSource is SocialPlayer[] current && current.SequenceEqual(visible)) {
            return;
        }
        list.ItemsSource = visible;
        list.SelectedIndex = Array.FindIndex(visible, player => player.AccountId == selected);
    }

    private Task Change(ListBox list, string action, string confirmation, bool incoming = false) {
        object? selectedItem = list.SelectedItem;
        // With incoming set, only received requests qualify, so sent requests shown in the same
        // list cannot be accepted.
        if (selectedItem is not SocialPlayer player || incoming && player.State != "received") {
            Announce(incoming ? "Select an incoming Favorites request." : "Select a player first.");
            return Task.CompletedTask;
        }
        // The pattern binds as State is ("favorite" or "sent"), so this guard applies only to the
        // request action.
        if (action == "request" && player.State is "favorite" or "sent") {
            Announce(player.State == "favorite" ? "That player is already a favorite." : "You already sent a request.");
            return Task.CompletedTask;
        }
        return Run(async () => {
            await api.ChangeAsync(player.AccountId, action);
            // Requesting a player who already sent a request to the viewer is reported as an add,
            // not as a sent request.
            Announce(action == "request" && player.State == "received" ? "Player added to Favorites." : confirmation);
            await Refresh();
        });
    }

    private Task OpenFavoriteConversation() =>
        Run(async () => {
            object? selectedItem = favorites.SelectedItem;
            if (selectedItem is not SocialPlayer player) {
                Announce("Select a favorite first.");
                return;
            }
            // Changing the tab queues a second Refresh through SelectionChanged, which waits on
            // the semaphore until this operation finishes, so the direct Refresh here fills the
            // conversations list first.
            tabs.SelectedIndex = (int)SocialTab.Messages;
            await Refresh();
            conversations.SelectedItem = conversations.Items.OfType<SocialPlayer>()
                .FirstOrDefault(p => p.AccountId == player.AccountId);
            await LoadMessages(true);
            draft.Focus();
        });

    /// <summary>
    /// reset forces a reload of the latest page, and olderPage fetches the page after the current
    /// one. A call with neither flag is a background refresh, which does nothing while an older
    /// page is on screen.
    /// </summary>
    private async Task LoadMessages(bool reset = false, bool olderPage = false) {
        if (conversations.SelectedItem is not SocialPlayer player) {
            if (displayedConversation is not null) {
                displayedConversation = null;
                draft.Clear();
                page = null;
                viewingOlder = false;
                history.ItemsSource = null;
            }
            draft.IsEnabled = false;
            older.IsEnabled = false;
            return;
        }
        if (displayedConversation != player.AccountId) {
            displayedConversation = player.AccountId;
            draft.Clear();
            page = null;
            viewingOlder = false;
            history.ItemsSource = null;
        }
        draft.IsEnabled = player.State == "favorite";
        if (!reset && !olderPage && viewingOlder) {
            return;
        }
        // The current page's last message is the cursor for the next page; with no page or an
        // empty one there is nothing to page from.
        DirectMessage? oldest = olderPage ? page?.Messages.LastOrDefault() : null;
        if (olderPage && oldest is null) {
            return;
        }
        MessagePage loaded = await api.MessagesAsync(player.AccountId, oldest);
        // The selection may have moved during the fetch, and a late page must not overwrite
        // another conversation's history.
        if (closed || (conversations.SelectedItem as SocialPlayer)?.AccountId != player.AccountId) {
            return;
        }
        viewingOlder = olderPage;
        older.IsEnabled = loaded.HasMore;
        // An identical page is not rebuilt, so the history selection and scroll position survive
        // timer refreshes.
        if (page is not null && page.Messages.SequenceEqual(loaded.Messages)) {
            return;
        }
        page = loaded;
        // Selection is restored by position: with item 3 selected and a new page of two messages,
        // index 3 is out of range and nothing is selected.
        int selected = history.SelectedIndex;
        history.ItemsSource = page.Messages
            .Select(message => {
                string who = message.SenderId == viewer ? "You" : player.DisplayName;
                // SentMs is Unix milliseconds, shown in local time with the general short date and
                // time format.
                DateTimeOffset sent = DateTimeOffset.FromUnixTimeMilliseconds(message.SentMs).ToLocalTime();
                return $"{who}, {sent:g}. {message.Body}";
            }).ToArray();
        if (selected < history.Items.Count) {
            history.SelectedIndex = selected;
        }
    }

    private Task SendMessage() {
        object? selectedItem = conversations.SelectedItem;
        if (selectedItem is not SocialPlayer player || player.State != "favorite") {
            Announce("Select a current favorite to send a message.");
            return Task.CompletedTask;
        }
        string body = draft.Text.Trim();
        if (body.Length == 0) {
            Announce("Enter a message first.");
            draft.Focus();
            return Task.CompletedTask;
        }
        return Run(async () => {
            await api.SendAsync(player.AccountId, body);
            // The draft is cleared only if the user is still on this conversation and has not
            // edited the text since sending.
            if ((conversations.SelectedItem as SocialPlayer)?.AccountId == player.AccountId && draft.Text.Trim() == body) {
                draft.Clear();
            }
            Announce($"Message sent to {player.DisplayName}.");
            await LoadMessages(true);
        });
    }

    private Task EraseSelectedMessage() {
        int index = history.SelectedIndex;
        object? selectedItem = conversations.SelectedItem;
        // Checking displayedConversation and the page bounds ensures the selected history row
        // belongs to the selected player's loaded page.
        if (selectedItem is not SocialPlayer player || displayedConversation != player.AccountId || page is null || index < 0 || index >= page.Messages.Length) {
            Announce("Select a message from the history first.");
            return Task.CompletedTask;
        }
        string messageId = page.Messages[index].Id;
        return Run(async () => {
            await api.ClearAsync(player.AccountId, messageId);
            // Clearing viewingOlder lets Refresh's background LoadMessages reload the latest page
            // after the erase.
            viewingOlder = false;
            await Refresh();
            Announce("Message erased from your history.");
        });
    }

    private Task ClearConversation() {
        object? selectedItem = conversations.SelectedItem;
        if (selectedItem is not SocialPlayer player) {
            Announce("Select a conversation first.");
            return Task.CompletedTask;
        }
        return Run(async () => {
            // The dialog opens inside Run and defaults to No, so the semaphore stays held while it
            // is open and timer ticks are skipped.
            if (MessageBox.Show(this, $"Erase your message history with {player.DisplayName}?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) {
                return;
            }
            await api.ClearAsync(player.AccountId, null);
            Announce("Conversation erased from your list.");
            viewingOlder = false;
            await Refresh();
        });
    }

    private void AddTab(string caption, UIElement content) =>
        tabs.Items.Add(new TabItem { Header = caption, Content = new Border { Padding = new Thickness(10), Child = content } });

    /// <summary>
    /// The first column is one star wide and the second secondWidth stars, so a value of 2 gives
    /// the second column two thirds of the width.
    /// </summary>
    private static Grid Columns(UIElement first, FrameworkElement second, int secondWidth = 1) {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(secondWidth, GridUnitType.Star) });
        second.Margin = new(12, 0, 0, 0);
        Grid.SetColumn(second, 1);
        grid.Children.Add(first);
        grid.Children.Add(second);
        return grid;
    }
    private static ListBox NamedList(string name) {
        ListBox list = new();
        AutomationProperties.SetName(list, name);
        return list;
    }
    private static DockPanel ListPanel(ListBox list, params Button[] buttons) {
        DockPanel panel = new();
        WrapPanel actions = new();
        DockPanel.SetDock(actions, Dock.Bottom);
        foreach (Button button in buttons) {
            actions.Children.Add(button);
        }
        panel.Children.Add(actions);
        // The group header reuses the automation name set by NamedList, so visual and spoken
        // labels match.
        panel.Children.Add(new GroupBox { Header = AutomationProperties.GetName(list), Content = list });
        return panel;
    }
    private static Button Button(string caption, Func<Task> action) {
        Button button = new() { Content = caption, Margin = new(0, 6, 6, 0), Padding = new(7, 3, 7, 3) };
        // Each action here either returns early after announcing a message or runs its work inside
        // Run, which catches exceptions.
        button.Click += async (_, _) => await action();
        return button;
    }
    /// <summary>
    /// closed is checked again after acquiring the semaphore because the window may close while an
    /// operation waits. Exceptions never escape; they are announced only for user-started
    /// operations.
    /// </summary>
    private async Task Run(Func<Task> action, bool reportError = true) {
        if (closed) {
            return;
        }
        if (reportError) {
            await operations.WaitAsync();
        }
        else if (!operations.Wait(0)) {
            return;
        }
        try {
            if (!closed) {
                await action();
            }
        }
        catch (Exception ex) {
            if (!closed && reportError) {
                Announce(ex.Message);
            }
        }
        finally {
            operations.Release();
        }
    }
    private void Announce(string message) {
        status.Text = message;
        // A peer is created when the status block has none yet, so the live-region event is still
        // raised and the message reaches screen readers.
        AutomationPeer peer = UIElementAutomationPeer.FromElement(status) ?? new FrameworkElementAutomationPeer(status);
        peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
