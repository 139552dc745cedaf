/*
 * Runs one draw-poker table in a keyboard-driven WPF window that talks to a server over a
 * WebSocket and speaks its updates to screen readers. ConnectLoopAsync opens the socket, sends a
 * join or observe request, and hands the socket to ReceiveLoopAsync. That loop rebuilds whole text
 * messages and passes each to HandleMessage, which moves onto the UI thread and routes hand, turn
 * and text-line updates into the card list, turn state, history and sounds. Buttons and keys
 * become short text commands that go out through SendCommandAsync and SendJsonAsync, one send at a
 * time. Status, history and chat text pass through a paced announcement queue, while list review
 * uses its own short debounce timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CydeNor.Accessibility;
using UIKeyboard = System.Windows.Input.Keyboard;

namespace CydeNor.DrawPoker;

public partial class DrawPokerTableWindow : Window
{
    private readonly string tableId;
    /// <summary>
    /// Cancelled only in Window_Closing; its token ends the connect loop, the pending receive,
    /// reconnect delays and in-flight sends.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly ObservableCollection<CardView> cards = new();
    private readonly ObservableCollection<string> history = new();
    private readonly ObservableCollection<string> chat = new();
    /// <summary>
    /// Holds card slot numbers, not list positions, so a selection made in the first betting round
    /// survives hand updates and is still there in the draw round.
    /// </summary>
    private readonly HashSet<int> discardSelection = new();
    private readonly SoundManager sounds = new();
    /// <summary>
    /// Runs only while the server reports an active turn, and checks the remaining time against
    /// deadlineAt once a second.
    /// </summary>
    private readonly DispatcherTimer turnTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Capped at 40 entries by Announce, which drops the oldest when full.
    /// </summary>
    private readonly Queue<string> announcementQueue = new();
    /// <summary>
    /// While this timer is running, an announcement has just been raised and the next one waits;
    /// 700 ms is the gap between spoken messages.
    /// </summary>
    private readonly DispatcherTimer announcementTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(700)
    };
    /// <summary>
    /// Restarted on every review keypress, so fast Page Up or Page Down presses speak only the item
    /// the user stops on.
    /// </summary>
    private readonly DispatcherTimer reviewTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(120)
    };

    /// <summary>
    /// Used only until the server sends a session message, which clears it in favour of
    /// reconnectToken.
    /// </summary>
    private string handoffCode;
    /// <summary>
    /// Empty until a session message arrives; once set, every reconnect joins with it instead of
    /// the handoff code.
    /// </summary>
    private string reconnectToken = "";
    private bool observing;
    private bool manuallyClosing;
    /// <summary>
    /// Stage name as sent by the server; it keeps its previous value when a hand update leaves the
    /// stage out.
    /// </summary>
    private string stage = "waiting";
    private bool isBettingTurn;
    /// <summary>
    /// Holds the previous value of isBettingTurn so "Your turn" is spoken only when it changes from
    /// false to true.
    /// </summary>
    private bool ownTurnWasAnnounced;
    private string turnPlayer = "";
    /// <summary>
    /// Last betting action line seen; it is prefixed to the next "Your turn" announcement and
    /// cleared outside the two betting rounds.
    /// </summary>
    private string pendingActionAnnouncement = "";
    private string pendingReviewAnnouncement = "";
    /// <summary>
    /// Server deadline in Unix milliseconds; 0 means no active deadline.
    /// </summary>
    private long deadlineAt;
    private bool warned;
    /// <summary>
    /// Seconds to wait before the next reconnect attempt. It is 3 only on the very first pass of
    /// the loop, which is how the status text tells "Connecting" from "Reconnecting".
    /// </summary>
    private int reconnectDelay = 3;
    private ClientWebSocket socket;
    // A WebSocket takes one send at a time, so a second command waits for the first.
    private readonly SemaphoreSlim sendLock = new(1, 1);

    public DrawPokerTableWindow(string tableId, string handoffCode, bool observing)
    {
        InitializeComponent();
        this.tableId = tableId;
        this.handoffCode = handoffCode;
        this.observing = observing;
        CardsList.ItemsSource = cards;
        HistoryList.ItemsSource = history;
        ChatList.ItemsSource = chat;
        TableNameText.Text = "Table " + tableId;
        ObserveButton.Content = observing ? "Join table" : "Observe table";
        turnTimer.Tick += TurnTimer_Tick;
        announcementTimer.Tick += AnnouncementTimer_Tick;
        reviewTimer.Tick += ReviewTimer_Tick;
    }

    /// <summary>
    /// The connect loop is started without awaiting; it handles its own failures and runs until the
    /// window closes.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        AddHistory("Welcome. Press F1 for keyboard help. Press F2 for table chat.");
        CardsList.Focus();
        _ = ConnectLoopAsync(lifetime.Token);
    }

    /// <summary>
    /// Each pass builds a fresh socket, joins, then stays in ReceiveLoopAsync until the connection
    /// ends. Failures are logged to history, and the wait before the next attempt doubles from 3
    /// seconds up to 30: 3, 6, 12, 24, 30, 30. Only a closing window or a cancelled token stops the
    /// loop.
    /// </summary>
    private async Task ConnectLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && !manuallyClosing)
        {
            try
            {
                SetStatus(reconnectDelay == 3 ? "Connecting to the table…" : "Reconnecting to the table…");
                // Releases the socket from the previous attempt before it is replaced.
                socket?.Dispose();
                socket = new ClientWebSocket();
                await socket.ConnectAsync(new Uri("wss://cardtable.example"), token);
                var join = new Dictionary<string, object>
                {
                    ["type"] = observing ? "observe" : "join",
                    ["tableId"] = tableId
                };
                // A session token from an earlier connection takes priority over the handoff code,
                // so a reconnect resumes the same seat.
                if (reconnectToken.Length > 0)
                {
                    join["sessionToken"] = reconnectToken;
                }
                else
                {
                    join["handoffCode"] = handoffCode;
                }
                await SendJsonAsync(join, token);
                // The backoff is reset only after the join request has gone out, so attempts that
                // cannot connect keep growing the delay.
                reconnectDelay = 3;
                await ReceiveLoopAsync(socket, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                AddHistory("Connection interrupted: " + ex.Message);
            }
            if (manuallyClosing || token.IsCancellationRequested) return;
            SetStatus($"Connection ended. Reconnecting in {reconnectDelay} seconds…");
            try { await Task.Delay(TimeSpan.FromSeconds(reconnectDelay), token); }
            catch (OperationCanceledException) { break; }
            // Example: after a failed retry at 12 seconds the next wait is 24, and after that it
            // stays at 30.
            reconnectDelay = Math.Min(reconnectDelay * 2, 30);
        }
    }

    /// <summary>
    /// Reads frames into a 16 KiB buffer and appends them to a per-message stream until
    /// EndOfMessage, so a message split over several frames is parsed as one. A close frame returns
    /// to the connect loop, binary messages are skipped, and unparsable JSON is logged without
    /// ending the loop.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket connected, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        while (connected.State == WebSocketState.Open && !token.IsCancellationRequested)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await connected.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            if (result.MessageType != WebSocketMessageType.Text) continue;
            try
            {
                HandleMessage(JsonDocument.Parse(Encoding.UTF8.GetString(message.ToArray())).RootElement);
            }
            catch (JsonException)
            {
                AddHistory("The server sent unreadable data. Waiting for the next update.");
            }
        }
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the receive loop until the UI thread has applied the message, so
    /// messages are handled in arrival order. Unknown message types are ignored.
    /// </summary>
    private void HandleMessage(JsonElement message)
    {
        Dispatcher.Invoke(() =>
        {
            switch (Str(message, "type"))
            {
                case "line":
                    HandleLine(Str(message, "text"));
                    break;
                case "status":
                    SetStatus(Str(message, "text"));
                    break;
                case "session":
                    // From here on, reconnects present this token, and the handoff code is no
                    // longer sent.
                    reconnectToken = Str(message, "sessionToken");
                    handoffCode = "";
                    break;
                case "seated":
                    observing = false;
                    ObserveButton.Content = "Observe table";
                    UpdateActions();
                    AddHistory("You took a seat at the table.");
                    break;
                case "observerState":
                    observing = true;
                    ObserveButton.Content = "Join table";
                    string observedTableName = Str(message, "tableName");
                    // An observer message without a table name keeps the current title.
                    if (observedTableName.Length > 0) TableNameText.Text = observedTableName;
                    UpdateActions();
                    SetStatus("Observing the table.");
                    break;
                case "tablePlayerJoined":
                    string playerName = Str(message, "playerName");
                    if (playerName.Length > 0)
                    {
                        AddHistory(playerName + " has sat down.");
                        sounds.Play("doorbell.wav");
                    }
                    break;
                case "hand":
                    ApplyHand(message);
                    break;
                case "turn":
                    ApplyTurn(message);
                    break;
            }
        });
    }

    /// <summary>
    /// Replaces the card list with the server's cards while carrying discard marks over by slot
    /// number. The selection is cleared only on entering the first betting round, which starts a
    /// fresh hand.
    /// </summary>
    private void ApplyHand(JsonElement state)
    {
        string previousStage = stage;
        stage = Str(state, "stage");
        if (stage.Length == 0) stage = previousStage;
        // Outside the betting rounds there is no turn to attach a queued action to, so it is
        // dropped.
        if (stage is not "firstBetting" and not "secondBetting") pendingActionAnnouncement = "";
        if (stage == "firstBetting" && previousStage != "firstBetting") discardSelection.Clear();
        // A copy is taken because the cards list is cleared below and each new card's mark is
        // restored from this snapshot.
        var previousSelection = discardSelection.ToHashSet();
        cards.Clear();
        if (state.TryGetProperty("cards", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in list.EnumerateArray())
            {
                int slot = Int(item, "slot");
                // A missing or zero slot falls back to the card's position: three cards without
                // slots become 1, 2 and 3.
                if (slot < 1) slot = cards.Count + 1;
                string altText = Str(item, "altText");
                if (altText.Length == 0) altText = Str(item, "name");
                var view = new CardView(
                    slot,
                    altText,
                    Str(item, "rank"),
                    Str(item, "suit"))
                {
                    SelectedForDiscard = previousSelection.Contains(slot)
                };
                cards.Add(view);
            }
        }
        // Drops slots beyond the new card count; with four cards, a selected slot 5 is removed.
        discardSelection.RemoveWhere(number => number > cards.Count);
        UpdateActions();
        // On entering the draw round, reads back any cards selected during betting so the user
        // knows what Alt+D will discard.
        if (stage == "draw" && previousStage != "draw" && discardSelection.Count > 0)
            AddHistory("Discard selection: " + string.Join("; ", SelectedDescriptions()) + ".");
    }

    /// <summary>
    /// Updates whose turn it is and the deadline, starting or stopping the countdown timer. It
    /// plays the turn bell only on the change into the user's own betting turn.
    /// </summary>
    private void ApplyTurn(JsonElement state)
    {
        bool active = Bool(state, "active");
        isBettingTurn = active && Bool(state, "isYourTurn");
        turnPlayer = Str(state, "turnPlayerName");
        long previousDeadline = deadlineAt;
        // The deadline is kept only for an active turn with an integer value; anything else sets
        // 0, which TurnTimer_Tick ignores.
        deadlineAt = active && state.TryGetProperty("deadlineAt", out JsonElement deadline) &&
            deadline.TryGetInt64(out long deadlineTicks)
            ? deadlineTicks
            : 0;
        // A new deadline re-arms the five-second warning, so it sounds once per turn; a repeated
        // update for the same turn keeps it.
        if (deadlineAt != previousDeadline) warned = false;
        if (active) turnTimer.Start();
        else turnTimer.Stop();
        if (isBettingTurn && !ownTurnWasAnnounced)
        {
            // Example: a pending "Player raises by 20." becomes "Player raises by 20. Your turn."
            string announcement = pendingActionAnnouncement.Length > 0
                ? pendingActionAnnouncement + " Your turn."
                : "Your turn.";
            pendingActionAnnouncement = "";
            SetStatus(announcement);
            sounds.Play("turn-auction-bell.wav");
        }
        ownTurnWasAnnounced = isBettingTurn;
        UpdateActions();
    }

    /// <summary>
    /// Betting buttons need the user's own betting turn while seated. Stand needs the draw round,
    /// and Discard also needs at least one selected card.
    /// </summary>
    private void UpdateActions()
    {
        bool canBet = isBettingTurn && !observing;
        CheckButton.IsEnabled = FoldButton.IsEnabled = PotButton.IsEnabled = AllInButton.IsEnabled = canBet;
        BetButton.IsEnabled = RaiseButton.IsEnabled = canBet;
        bool canDiscard = stage == "draw" && !observing;
        StandButton.IsEnabled = canDiscard;
        DiscardButton.IsEnabled = canDiscard && discardSelection.Count > 0;
    }

    private void TurnTimer_Tick(object sender, EventArgs e)
    {
        if (deadlineAt <= 0) return;
        // Rounds the remaining time up to whole seconds: 4200 ms left gives 5, which triggers the
        // warning. Past the deadline the value stays at 0.
        int seconds = Math.Max(0, (int)Math.Ceiling((deadlineAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0));
        // The timer runs during other players' turns too, but the warning only sounds on the
        // user's own betting turn, once per deadline.
        if (seconds <= 5 && !warned && isBettingTurn)
        {
            warned = true;
            sounds.Play("timer-warning.wav");
            SetStatus($"Your turn. {seconds} seconds remaining.");
        }
        if (seconds == 0) turnTimer.Stop();
    }

    /// <summary>
    /// Chat lines go only to the chat list, capped at 100, and are announced; every other line goes
    /// to history. Betting actions are also stored for the next turn announcement. Each line plays
    /// at most one sound, chosen by the first test that matches, so "Player calls." gets the chip
    /// sound.
    /// </summary>
    private void HandleLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (text.StartsWith("Chat. ", StringComparison.OrdinalIgnoreCase))
        {
            chat.Add(text);
            Trim(chat, 100);
            ChatList.ScrollIntoView(text);
            sounds.Play("Say.wav");
            Announce(text);
            return;
        }
        if (text.Contains(" bets ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" raises by ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" calls", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" is all in", StringComparison.OrdinalIgnoreCase) ||
            text.EndsWith(" checks.", StringComparison.OrdinalIgnoreCase) ||
            text.EndsWith(" folds.", StringComparison.OrdinalIgnoreCase))
        {
            pendingActionAnnouncement = text;
        }
        AddHistory(text);
        if (text.StartsWith("New hand dealt.", StringComparison.OrdinalIgnoreCase))
        {
            sounds.Play("card-shuffle-first.mp3");
        }
        else if (text.Contains(" bets ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" raises by ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" calls", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" is all in", StringComparison.OrdinalIgnoreCase))
        {
            sounds.Play("placing-poker-chips.mp3");
        }
        else if (text.EndsWith(" checks.", StringComparison.OrdinalIgnoreCase))
        {
            sounds.Play("check.wav");
        }
        else if (text.EndsWith(" folds.", StringComparison.OrdinalIgnoreCase))
        {
            sounds.Play("fold-buzzer.wav");
        }
        else if (text.Contains(" discarded ", StringComparison.OrdinalIgnoreCase))
        {
            sounds.Play("card-discard.wav");
        }
        else if (text.Contains("wins the pot", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("wins the side pot", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("split the pot", StringComparison.OrdinalIgnoreCase))
        {
            sounds.Play("pot-win.wav");
        }
    }

    /// <summary>
    /// Sends a typed command with a new request id, after checking that the socket is open. Once a
    /// discard, stand or fold is sent in the draw round, the local selection is cleared right away
    /// without waiting for the server's next hand update.
    /// </summary>
    private async Task SendCommandAsync(string command)
    {
        if (socket?.State != WebSocketState.Open)
        {
            AddHistory("Not connected yet.");
            return;
        }
        try
        {
            await SendJsonAsync(new { type = "input", text = command, requestId = Guid.NewGuid().ToString("N") }, lifetime.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException or OperationCanceledException)
        {
            // The connection dropped after the check above; the command is dropped with it.
            AddHistory("Connection interrupted: " + ex.Message);
            return;
        }
        if (stage == "draw" && (command.StartsWith("discard") || command is "stand" or "f" or "fold"))
        {
            discardSelection.Clear();
            foreach (CardView card in cards) card.SelectedForDiscard = false;
            // Redraws the cards so the cleared discard marks are shown.
            CardsList.Items.Refresh();
            UpdateActions();
        }
    }

    /// <summary>
    /// Serialization happens before the lock is taken, and the finally block releases the lock even
    /// when the send throws. With no socket, the message is skipped silently.
    /// </summary>
    private async Task SendJsonAsync(object message, CancellationToken token)
    {
        if (socket == null) return;
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        await sendLock.WaitAsync(token);
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, token); }
        finally { sendLock.Release(); }
    }

    private async void Command_Click(object sender, RoutedEventArgs e)
    {
        // Each command button carries its server command text in its Tag.
        if (sender is Button { Tag: string command }) await SendCommandAsync(command);
        CardsList.Focus();
    }

    private async void BetAmount_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string command }) await OpenBetAmountAsync(command);
    }

    /// <summary>
    /// Checks the turn locally before opening the amount dialog. "b" gives a Bet title and any
    /// other command gives Raise. A confirmed amount of 50 sends "b 50".
    /// </summary>
    private async Task OpenBetAmountAsync(string command)
    {
        if (!isBettingTurn || observing)
        {
            SetStatus("It is not your betting turn.");
            return;
        }
        var popup = new BetAmountWindow(this, command == "b" ? "Bet" : "Raise");
        if (popup.ShowDialog() == true) await SendCommandAsync($"{command} {popup.Amount}");
        CardsList.Focus();
    }

    private async void Discard_Click(object sender, RoutedEventArgs e)
    {
        await SubmitDiscardAsync();
    }

    /// <summary>
    /// Outside the draw round the selection is left in place for later, not sent. In the draw round
    /// the slots go in ascending order, such as "discard 2 4 5".
    /// </summary>
    private async Task SubmitDiscardAsync()
    {
        if (discardSelection.Count == 0)
        {
            SetStatus("No cards selected.");
            return;
        }
        if (stage != "draw")
        {
            SetStatus("Selection saved for the draw round.");
            return;
        }
        await SendCommandAsync("discard " + string.Join(" ", discardSelection.Order()));
        CardsList.Focus();
    }

    /// <summary>
    /// Takes a zero-based list position, from Alt+digit or the mouse, and toggles that card's slot
    /// in the selection. Selecting is allowed in the first betting round, to pick ahead, and in the
    /// draw round.
    /// </summary>
    private void ToggleDiscard(int index)
    {
        if (stage is not "firstBetting" and not "draw")
        {
            SetStatus("No cards can be selected now.");
            return;
        }
        if (index < 0 || index >= cards.Count)
        {
            SetStatus($"Card {index + 1} is not available.");
            return;
        }
        CardView card = cards[index];
        // HashSet.Add returns false when the slot is already present, and that case removes it,
        // which makes this a toggle.
        if (!discardSelection.Add(card.Slot)) discardSelection.Remove(card.Slot);
        card.SelectedForDiscard = discardSelection.Contains(card.Slot);
        CardsList.Items.Refresh();
        UpdateActions();
        SetStatus((card.SelectedForDiscard ? "Selected" : "Deselected") + " " + card.Description + ".");
    }

    private IEnumerable<string> SelectedDescriptions()
    {
        return cards.Where(card => discardSelection.Contains(card.Slot)).Select(card => card.Description);
    }

    /// <summary>
    /// Only asks the server to switch; the observing flag and button label change when the seated
    /// or observerState reply arrives.
    /// </summary>
    private async void Observe_Click(object sender, RoutedEventArgs e)
    {
        if (socket?.State != WebSocketState.Open)
        {
            AddHistory("Not connected yet.");
            return;
        }
        try { await SendJsonAsync(new { type = observing ? "takeSeat" : "observeTable" }, lifetime.Token); }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException or OperationCanceledException)
        {
            AddHistory("Connection interrupted: " + ex.Message);
        }
        CardsList.Focus();
    }

    private async void SetTurnTime_Click(object sender, RoutedEventArgs e)
    {
        if (TurnTimeBox.SelectedItem is ComboBoxItem { Tag: string seconds })
            await SendCommandAsync("time " + seconds);
        CardsList.Focus();
    }

    private async void SendChat_Click(object sender, RoutedEventArgs e) => await SendChatAsync();

    /// <summary>
    /// The box is cleared after the send attempt, including when SendCommandAsync reports that
    /// there is no connection.
    /// </summary>
    private async Task SendChatAsync()
    {
        string text = ChatBox.Text.Trim();
        if (text.Length == 0) return;
        await SendCommandAsync("say " + text);
        ChatBox.Clear();
        ChatBox.Focus();
    }

    private async void ChatBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SendChatAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CardsList.Focus();
            SetStatus("Returned to the game.");
        }
    }

    private void CardsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (CardsList.SelectedIndex >= 0) ToggleDiscard(CardsList.SelectedIndex);
    }

    /// <summary>
    /// Preview handling sees keys before the focused control does. F1 and F2 work everywhere, but
    /// the other shortcuts are skipped while a text box or the turn-time box has focus so typing is
    /// not taken as commands. With Alt held, WPF reports the key in SystemKey, so Alt+3 gives index
    /// 2.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1) { e.Handled = true; ShowHelp(); return; }
        if (e.Key == Key.F2) { e.Handled = true; ChatBox.Focus(); SetStatus("Chat message. Press Enter to send; Escape returns to the game."); return; }
        // Turn-time box is excluded so arrow and letter keys keep working inside it.
        if (UIKeyboard.FocusedElement is TextBox or PasswordBox || UIKeyboard.FocusedElement == TurnTimeBox) return;

        if (UIKeyboard.Modifiers == ModifierKeys.Control && e.Key is Key.PageUp or Key.PageDown)
        {
            e.Handled = true;
            ReadList(ChatList, e.Key == Key.PageUp ? -1 : 1, "chat history");
            return;
        }
        if (UIKeyboard.Modifiers == ModifierKeys.None && e.Key is Key.PageUp or Key.PageDown)
        {
            e.Handled = true;
            ReadList(HistoryList, e.Key == Key.PageUp ? -1 : 1, "game history");
            return;
        }
        if (UIKeyboard.Modifiers == ModifierKeys.Alt)
        {
            if (e.SystemKey is >= Key.D1 and <= Key.D5) { e.Handled = true; ToggleDiscard((int)e.SystemKey - (int)Key.D1); return; }
            if (e.SystemKey is >= Key.NumPad1 and <= Key.NumPad5) { e.Handled = true; ToggleDiscard((int)e.SystemKey - (int)Key.NumPad1); return; }
            string command = e.SystemKey switch
            {
                Key.D => "discard",
                Key.A => "toggleaway",
                Key.P => "togglepause",
                Key.M => "allin",
                Key.J => "observe",
                _ => ""
            };
            if (command.Length == 0) return;
            e.Handled = true;
            // Alt+D follows the same checks as the Discard button, and Alt+J reuses the observe
            // button handler.
            if (command == "discard") _ = SubmitDiscardAsync();
            else if (command == "observe") Observe_Click(ObserveButton, new RoutedEventArgs());
            else _ = SendCommandAsync(command);
            return;
        }
        if (UIKeyboard.Modifiers != ModifierKeys.None) return;
        // Plain digits only read a card; Alt+digits select it.
        if (e.Key is >= Key.D1 and <= Key.D5) { e.Handled = true; ReadCard((int)e.Key - (int)Key.D1); return; }
        if (e.Key is >= Key.NumPad1 and <= Key.NumPad5) { e.Handled = true; ReadCard((int)e.Key - (int)Key.NumPad1); return; }
        if (e.Key is Key.B or Key.R)
        {
            e.Handled = true;
            _ = OpenBetAmountAsync(e.Key == Key.B ? "b" : "r");
            return;
        }
        // The remaining single letters are sent unchanged as server commands; the server decides
        // what each one reads or does.
        string key = e.Key switch
        {
            Key.H => "h", Key.A => "a", Key.P => "p", Key.T => "t", Key.C => "c",
            Key.D => "d", Key.M => "m", Key.F => "f", _ => ""
        };
        if (key.Length > 0)
        {
            e.Handled = true;
            _ = SendCommandAsync(key);
        }
    }

    private void ReadCard(int index)
    {
        // The index is zero-based, so the message adds one: index 5 reports "Card 6".
        if (index < cards.Count) SetStatus(cards[index].AccessibleDescription);
        else SetStatus($"Card {index + 1} is not available.");
    }

    /// <summary>
    /// With nothing selected yet, Page Up starts at the newest item and Page Down at the oldest.
    /// Later presses step by one and stop at either end, so a repeated press at the top reads the
    /// first item again.
    /// </summary>
    private void ReadList(ListBox list, int direction, string name)
    {
        if (list.Items.Count == 0) { SetReviewStatus("No " + name + " yet."); return; }
        int index = list.SelectedIndex < 0 ? (direction < 0 ? list.Items.Count - 1 : 0) : Math.Clamp(list.SelectedIndex + direction, 0, list.Items.Count - 1);
        list.SelectedIndex = index;
        list.ScrollIntoView(list.SelectedItem);
        SetReviewStatus(list.SelectedItem?.ToString() ?? "");
    }

    private void Help_Click(object sender, RoutedEventArgs e) => ShowHelp();

    private void ShowHelp()
    {
        new AccessibleHelpWindow(this, "Draw Poker keyboard help",
            "Draw Poker keyboard help\r\n\r\n" +
            "1 through 5: read the corresponding card.\r\n" +
            "Alt+1 through Alt+5: select or deselect a card for discard.\r\n" +
            "Alt+D: submit selected cards during the draw round.\r\n" +
            "H: read hand strength.\r\n" +
            "A: read chip count.\r\n" +
            "D: read seating, dealer, and first action.\r\n" +
            "T: read the current action, including players waiting to discard.\r\n" +
            "P: read the pot.\r\n" +
            "B: open the Bet amount popup. Type the amount and press Enter.\r\n" +
            "R: open the Raise amount popup. Type the amount and press Enter.\r\n" +
            "M: bet or raise by the pot.\r\n" +
            "C: check or call.\r\n" +
            "F: fold.\r\n" +
            "Alt+M: all in.\r\n" +
            "Alt+A: away or back.\r\n" +
            "Alt+P: pause or resume.\r\n" +
            "Alt+J: switch between playing and observing.\r\n" +
            "F2: focus table chat. Enter sends; Escape returns to the game.\r\n" +
            "Page Up and Page Down: read game history.\r\n" +
            "Control+Page Up and Control+Page Down: read chat history.").ShowDialog();
        CardsList.Focus();
    }

    private void SoundsChanged(object sender, RoutedEventArgs e)
    {
        sounds.Enabled = SoundsBox.IsChecked == true;
        SetStatus(sounds.Enabled ? "Table sounds on." : "Table sounds off.");
    }

    private void Quieter_Click(object sender, RoutedEventArgs e)
    {
        // Rounds to the nearest tenth before stepping, so 0.53 becomes 0.5 and then 0.4.
        sounds.Volume = Math.Round(sounds.Volume * 10) / 10 - 0.1;
        SetStatus($"Table sound volume {Math.Round(sounds.Volume * 100)} percent.");
    }

    private void Louder_Click(object sender, RoutedEventArgs e)
    {
        sounds.Volume = Math.Round(sounds.Volume * 10) / 10 + 0.1;
        SetStatus($"Table sound volume {Math.Round(sounds.Volume * 100)} percent.");
    }

    /// <summary>
    /// Runs through Dispatcher.Invoke so the connect and receive loops can call it from any thread.
    /// History keeps the latest 300 lines, and each line is also announced.
    /// </summary>
    private void AddHistory(string text)
    {
        Dispatcher.Invoke(() =>
        {
            history.Add(text);
            Trim(history, 300);
            HistoryList.ScrollIntoView(text);
            Announce(text);
        });
    }

    /// <summary>
    /// Removes from the front, so the oldest entries go first.
    /// </summary>
    private static void Trim(ObservableCollection<string> list, int maximum)
    {
        while (list.Count > maximum) list.RemoveAt(0);
    }

    private void SetStatus(string text)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = text;
            Announce(text);
        });
    }

    /// <summary>
    /// Speaks right away when no announcement is in its 700 ms gap, and otherwise queues the text
    /// for the timer.
    /// </summary>
    private void Announce(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (announcementQueue.Count >= 40) announcementQueue.Dequeue();
        announcementQueue.Enqueue(text);
        if (!announcementTimer.IsEnabled) DeliverNextAnnouncement();
    }

    /// <summary>
    /// Each tick speaks one queued item and restarts the timer. When the queue is empty the timer
    /// stays stopped, so the next Announce speaks at once.
    /// </summary>
    private void AnnouncementTimer_Tick(object sender, EventArgs e)
    {
        announcementTimer.Stop();
        DeliverNextAnnouncement();
    }

    private void DeliverNextAnnouncement()
    {
        if (announcementQueue.Count == 0) return;
        RaiseAnnouncement(announcementQueue.Dequeue());
        announcementTimer.Start();
    }

    /// <summary>
    /// The text becomes the status element's automation name. While the window is active, a
    /// live-region change tells the screen reader to read it; when another window has focus, a
    /// notification event carries the text instead.
    /// </summary>
    private void RaiseAnnouncement(string text)
    {
        AutomationProperties.SetName(StatusText, text);
        AutomationPeer peer = UIElementAutomationPeer.FromElement(StatusText) ??
            new FrameworkElementAutomationPeer(StatusText);
        if (IsActive) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        else peer.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.ImportantAll,
            text,
            "DrawPokerTableAnnouncement");
    }

    /// <summary>
    /// Bypasses the announcement queue, so reviewing history is not held up behind queued game
    /// messages. Only the status text changes at once.
    /// </summary>
    private void SetReviewStatus(string text)
    {
        StatusText.Text = text;
        pendingReviewAnnouncement = text;
        reviewTimer.Stop();
        reviewTimer.Start();
    }

    private void ReviewTimer_Tick(object sender, EventArgs e)
    {
        reviewTimer.Stop();
        if (pendingReviewAnnouncement.Length == 0) return;
        string announcement = pendingReviewAnnouncement;
        pendingReviewAnnouncement = "";
        RaiseAnnouncement(announcement);
    }

    /// <summary>
    /// Blocks until the leave message is sent, because the closing handler goes on to abort the
    /// socket right after. Any failure is ignored so closing still goes ahead.
    /// </summary>
    private void SendLeaveBeforeClosing()
    {
        if (socket?.State != WebSocketState.Open) return;
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "leaveTable" }));
            socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch
        {
            // The WebSocket may already be closed.
        }
    }

    /// <summary>
    /// Steps run in a set order. manuallyClosing is set first so the connect loop will not
    /// reconnect, the leave message goes out while the socket is still open, and only then are the
    /// token cancelled and the socket aborted.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        manuallyClosing = true;
        SendLeaveBeforeClosing();
        lifetime.Cancel();
        turnTimer.Stop();
        announcementTimer.Stop();
        reviewTimer.Stop();
        announcementQueue.Clear();
        sounds.Dispose();
        socket?.Abort();
        socket?.Dispose();
    }

    /// <summary>
    /// Missing or non-string properties give an empty string, which callers treat as "not sent".
    /// </summary>
    private static string Str(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Only a JSON true gives true; a missing or non-boolean value gives false.
    /// </summary>
    private static bool Bool(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) &&
            value.ValueKind is JsonValueKind.True or JsonValueKind.False && value.GetBoolean();
    }

    private static int Int(JsonElement element, string name)
    {
        // Missing or non-integer values give 0, which ApplyHand treats as having no slot.
        return element.TryGetProperty(name, out JsonElement value) && value.TryGetInt32(out int result) ? result : 0;
    }
}
