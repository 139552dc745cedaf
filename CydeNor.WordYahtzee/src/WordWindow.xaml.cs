/*
 * Runs a local Word Yahtzee game in one window, with every action reachable by keyboard and
 * reported through a live-region status line. The window reads the active Round through match,
 * turns clicks, double-clicks and keys into calls on it, and rebuilds the dice and category lists
 * after each change. A turn goes roll, hold and reroll, type a word, pick a category, then Record,
 * which advances the match and resets the view. A failed spelling or dictionary check sets
 * mustScoreZero, which locks rolling, holding and word scoring until an open category takes zero.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace CydeNor.WordYahtzee;

/// <summary>A keyboard-accessible local Word Yahtzee game.</summary>
public partial class WordWindow : Window
{
    /// <summary>
    /// This is computed on each use, so after match.Advance it names the next turn's Round; values
    /// read before Advance belong to the player who just scored.
    /// </summary>
    private Round round => match.Current;
    private Match match;
    /// <summary>
    /// Set by FailChallenge and cleared only by RefreshTurn; while it is true, only the zero-score
    /// path is open.
    /// </summary>
    private bool mustScoreZero;
    /// <summary>
    /// Both players read embedded wave resources by name and are disposed when the window closes.
    /// </summary>
    private readonly System.Media.SoundPlayer diceRollSound = new(typeof(WordWindow).Assembly.GetManifestResourceStream("DiceRoll.wav")!);
    private readonly System.Media.SoundPlayer turnSound = new(typeof(WordWindow).Assembly.GetManifestResourceStream("YourTurn.wav")!);

    /// <summary>Creates a local game and focuses the roll button.</summary>
    public WordWindow()
    {
        match = new(1);

        InitializeComponent();
        Closed += (_, _) =>
        {
            diceRollSound.Dispose();
            turnSound.Dispose();
        };
        RefreshTurn(0);
        Announce(TurnDescription() + " Roll to start. Total 0 points.");
        Loaded += (_, _) => { RollButton.Focus(); turnSound.Play(); };
    }

    private void Roll_Click(object sender, RoutedEventArgs e)
    {
        round.Roll();
        diceRollSound.Play();
        RefreshDice();
        Dice.Focus();
        ReadDice();
    }

    private void RefreshDice()
    {
        // Replacing ItemsSource drops the selection, so the highlighted die is restored
        // afterwards; with none highlighted, it falls back to die 1.
        int selected = Math.Max(0, Dice.SelectedIndex);
        Dice.ItemsSource = Enumerable.Range(0, round.Letters.Length).Select(DieDescription).ToArray();
        Dice.SelectedIndex = selected;
        // Holding is offered only after roll 1 or 2, since after the third roll no reroll is left
        // to keep dice for.
        HoldButton.IsEnabled = !mustScoreZero && round.Rolls is 1 or 2;
        UpdateRollButton();
    }

    private string DieDescription(int index) => round.Rolls == 0
        ? $"Die {index + 1}, unrolled"
        : $"Die {index + 1}, {round.Letters[index]}, {(round.Held[index] ? "held" : "free")}";

    private void ReadDice()
    {
        if (round.Rolls == 0) { Announce("Roll to start the turn."); return; }
        // It reads the list text, for example "Roll 2 of 3. Die 1, A, held. Die 2, E, free."
        Announce($"Roll {round.Rolls} of 3. {string.Join(". ", Dice.Items.Cast<string>())}.");
    }

    private void ToggleDie(int index)
    {
        if (index < 0) return;
        // Before any roll there is nothing to hold, and after the third there is nothing to
        // reroll, so the die is only read aloud.
        if (mustScoreZero || round.Rolls is 0 or 3)
        {
            Announce(mustScoreZero ? "Choose an open category and score zero." : DieDescription(index) + (round.Rolls == 0 ? ". Roll first." : ". No rerolls left."));
            return;
        }
        round.Held[index] = !round.Held[index];
        RefreshDice();
        Dice.Focus();
        Announce(DieDescription(index));
    }

    private void Hold_Click(object sender, RoutedEventArgs e) => ToggleDie(Dice.SelectedIndex);

    private void Dice_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left double-click on an actual item toggles a die; a click on empty list space
        // finds no container.
        if (e.ChangedButton == MouseButton.Left && Dice.ContainerFromElement(e.OriginalSource as DependencyObject) is ListBoxItem item)
            ToggleDie(Dice.ItemContainerGenerator.IndexFromContainer(item));
    }

    private void UpdateRollButton()
    {
        // The button is disabled whenever Round.Roll would ignore the call, and also while a zero
        // must be scored.
        RollButton.IsEnabled = !mustScoreZero && !round.Finished && round.Rolls < 3 && !round.Held.All(value => value);
        RollButton.Content = round.Rolls == 0 ? "_Roll dice" : $"_Roll again ({3 - round.Rolls} left)";
    }

    private void RefreshTurn(int selection)
    {
        mustScoreZero = false;
        Word.Clear();
        Word.IsEnabled = !round.Finished;
        Categories.ItemsSource = Round.Categories.Select((name, index) => name + " (" + (round.Scores[index] is {} score ? score + " points" : "open") + ")").ToArray();
        Categories.SelectedIndex = selection;
        RefreshDice();
        UpdateScoreButtons();
    }

    private void Categories_Changed(object sender, SelectionChangedEventArgs e) => UpdateScoreButtons();

    private void UpdateScoreButtons()
    {
        int category = Categories.SelectedIndex;
        // Scoring zero needs a roll, a selected category and that category still open; word
        // scoring also needs no forced zero.
        ScratchButton.IsEnabled = round.Rolls > 0 && category >= 0 && round.Scores[category] is null;
        ScoreButton.IsEnabled = ScratchButton.IsEnabled && !mustScoreZero;
    }

    private void Score_Click(object s, RoutedEventArgs e) => ScoreWord();

    private void ScoreWord()
    {
        if (!ScoreButton.IsEnabled) { Announce("Roll first and choose an open category."); return; }
        // Round letters are upper case, so the word is upper-cased before CanSpell and Points.
        string word = Word.Text.Trim().ToUpperInvariant();
        if (!round.CanSpell(word)) { FailChallenge("The word must use 3 to 7 available dice."); return; }
        Word.Text = word.ToLowerInvariant();
        // The box is set to the lower-case word, and each character position is checked with the
        // text box's spell checker; any reported error forces a zero.
        if (Enumerable.Range(0, word.Length).Any(index => Word.GetSpellingError(index) is not null)) { FailChallenge("The English spelling dictionary did not recognize that word."); return; }
        int? points = round.Points(Categories.SelectedIndex, word);
        // A word that spells and passes the dictionary but misses the category rules is not a
        // failure, so the player may pick another category.
        if (points is null) { Announce("That word does not qualify for the selected category."); Categories.Focus(); return; }
        Record(points.Value, word);
    }

    private void FailChallenge(string reason)
    {
        mustScoreZero = true;
        // Disabling the box, together with mustScoreZero disabling Roll, Hold and Score, leaves
        // only score zero.
        Word.IsEnabled = false;
        RefreshDice();
        UpdateScoreButtons();
        Categories.Focus();
        Announce(reason + " Choose an open category and score zero.");
    }

    private void Scratch_Click(object sender, RoutedEventArgs e)
    {
        // No is the default answer, so a stray Enter keeps the category open.
        if (MessageBox.Show(this, "Use zero points for " + Round.Categories[Categories.SelectedIndex] + "?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            Record(0, "Skipped");
    }

    private void Record(int points, string word)
    {
        int category = Categories.SelectedIndex;
        // The category, player name and total are read before match.Advance, because round and
        // CurrentPlayer then refer to the next turn.
        round.Record(category, points);
        string prefix = match.IsGroup ? match.CurrentPlayer + " scored" : "Scored";
        string message = $"{word}. {Round.Categories[category]}. {prefix} {points}. Total {round.Total} points.";
        match.Advance();
        // This selects the next Round's first open category; FindIndex gives -1 when none is open,
        // which leaves no selection.
        RefreshTurn(Array.FindIndex(round.Scores, score => score is null));
        if (match.Finished) { NewButton.Focus(); string finish = match.IsGroup ? $" {match.Result()} {match.Standings}." : ""; Announce(message + " Game complete." + finish); }
        else { RollButton.Focus(); turnSound.Play(); Announce(message + " " + TurnDescription() + " Roll for the next turn."); }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only for a game in progress; a finished or unstarted game is
        // replaced at once.
        if (!match.Finished && match.Started && MessageBox.Show(this, "Start over and discard the current game?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        match = new(1);
        RefreshTurn(0);
        RollButton.Focus();
        turnSound.Play();
        Announce("New game. " + TurnDescription() + " Roll to start.");
    }

    private string TurnDescription() => match.Finished ? "Game complete." : match.IsGroup ? match.CurrentPlayer + "'s turn." : "It is your turn.";

    private void Announce(string message)
    {
        Status.Text = message;
        // Raising LiveRegionChanged on the status text lets screen readers speak the new message
        // without moving focus.
        UIElementAutomationPeer.CreatePeerForElement(Status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1) { e.Handled = true; ShowHelp(); return; }
        bool inWord = Word.IsKeyboardFocusWithin;
        // F2 or Escape in the word box goes to the dice and Enter goes to the scorecard, while F2
        // elsewhere enters the box when it is enabled.
        if (e.Key == Key.F2 || (inWord && e.Key is Key.Enter or Key.Escape))
        {
            e.Handled = true;
            if (inWord && e.Key == Key.Enter) Categories.Focus();
            else if (inWord) Dice.Focus();
            else if (Word.IsEnabled) Word.Focus();
            return;
        }
        // From here on, keys are shortcuts, so they are ignored while typing a word or while any
        // modifier is held.
        if (inWord || Keyboard.Modifiers != ModifierKeys.None) return;
        // The Key values are consecutive, so D3 minus D1 gives index 2, which is die 3.
        if (e.Key is >= Key.D1 and <= Key.D7) { e.Handled = true; Announce(DieDescription(e.Key - Key.D1)); return; }
        if (e.Key is >= Key.NumPad1 and <= Key.NumPad7) { e.Handled = true; Announce(DieDescription(e.Key - Key.NumPad1)); return; }
        if (e.Key == Key.R)
        {
            e.Handled = true;
            // Auto-repeat is ignored so a held R rolls once. When rolling is refused, the message
            // checks a full card, then a forced zero, then no rerolls left, and otherwise assumes
            // every die is held.
            if (RollButton.IsEnabled && !e.IsRepeat) Roll_Click(RollButton, e);
            else if (!e.IsRepeat) Announce(round.Finished ? "Game complete." : mustScoreZero ? "Choose an open category and score zero." : round.Rolls == 3 ? "No rerolls left." : "Release a die before rerolling.");
        }
        else if (e.Key == Key.D) { e.Handled = true; ReadDice(); }
        else if (e.Key == Key.T) { e.Handled = true; Announce(TurnDescription()); }
        else if (e.Key == Key.P) { e.Handled = true; Announce(match.IsGroup ? "Players at this table. " + match.Standings + ". " + TurnDescription() : "You are playing solo."); }
        else if (e.Key == Key.S) { e.Handled = true; Categories.Focus(); Announce(match.IsGroup ? match.Standings + ". " + match.CurrentPlayer + " scorecard." : $"Total {round.Total} points. Scorecard."); }
        else if (e.Key is Key.Enter or Key.Space)
        {
            if (Dice.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                if (!e.IsRepeat) ToggleDie(Dice.SelectedIndex);
            }
            else if (Categories.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                if (e.IsRepeat) return;
                // In the forced-zero state, Enter on a category asks to score zero there;
                // otherwise it submits the typed word.
                if (mustScoreZero && ScratchButton.IsEnabled) Scratch_Click(ScratchButton, e);
                else ScoreWord();
            }
        }
    }

    private void ShowHelp()
    {
        // The text restates the keys in Window_KeyDown and the rules in Round.Points, so changes
        // there need matching edits here.
        new CydeNor.Accessibility.AccessibleHelpWindow(this, "Word Yahtzee rules and keys",
            "R rolls seven dice or rerolls the free dice. Each turn allows one roll and two rerolls.\n"
            + "Up and Down review the dice. Enter or Space holds or releases the highlighted die.\n"
            + "1 through 7 read individual dice. D reads all dice and the roll count.\n"
            + "F2 enters the word box. Type a 3- to 7-letter English word using each die at most once.\n"
            + "Enter in the word box moves to the scorecard. F2 or Escape returns to the dice.\n"
            + "T announces whose turn it is. P reads who is playing.\n"
            + "S moves to the scorecard and reads the current totals. Up and Down review categories and scores.\n"
            + "Enter or Space on a category submits the word. Each category can be used once.\n"
            + "Length categories require exactly the named length and score two points per letter.\n"
            + "Two vowels requires at least two of A, E, I, O, or U. Repeated vowels count.\n"
            + "Rare letter requires at least one J, Q, X, or Z.\n"
            + "Two vowels and Rare letter score two points per letter. Any word scores one per letter.\n"
            + "An invalid word forces you to score zero in an open category.\n"
            + "Score zero spends the selected open category and ends the turn.\n"
            + "In solo play the game ends when your eight categories are filled."
            ).ShowDialog();
    }
}
