using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using CydeNor.Accessibility;

namespace CydeNor.Fairway;

/// <summary>
/// The keyboard-first solo round: choose club, aim and power, preview or play, take relief, and
/// follow the course. A saved round resumes; the round is saved after every stroke and relief.
/// </summary>
public sealed class FairwayWindow : Window
{
    private readonly SoloRoundEngine engine = new();
    private readonly SoloRoundStore store = new();
    private readonly ProceduralSoundManager sounds = new();
    private readonly ComboBox club = new() { ItemsSource = GolfEngine.Clubs.Select(item => item.Name).ToArray() };
    private readonly Slider aim = new() { Minimum = -90, Maximum = 90, SmallChange = 1, LargeChange = 5, IsSnapToTickEnabled = true, TickFrequency = 1 };
    private readonly Slider power = new() { Minimum = 1, Maximum = 100, SmallChange = 1, LargeChange = 5, IsSnapToTickEnabled = true, TickFrequency = 1 };
    private readonly ComboBox relief = new();
    private readonly Button reliefButton;
    private readonly ListBox history = new() { Height = 160 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private SoloRoundState state;
    private bool ambience = true, detailed = true;

    public FairwayWindow()
    {
        Title = "Fairway";
        Width = 620;
        Height = 720;
        var resumed = store.Load();
        state = resumed ?? engine.Start(Random.Shared.Next());
        var panel = new StackPanel { Margin = new Thickness(16) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Row(panel, "_Club", club);
        Row(panel, "_Aim in degrees, negative is left", aim);
        Row(panel, "_Power in percent", power);
        var actions = new WrapPanel();
        panel.Children.Add(actions);
        Button(actions, "Club _description", () => Announce(GolfEngine.ClubDescription(SelectedClub)));
        Button(actions, "Pre_view shot", Preview);
        Button(actions, "_Swing", Play).IsDefault = true;
        Button(actions, "Declare _unplayable", () => { Announce(engine.DeclareUnplayable(state)); Save(); });
        Button(actions, "Course _report", () => Announce(engine.CourseReport(state)));
        Button(actions, "_Next hole", NextHole);
        Button(actions, "Scor_ecard", () => Announce(Scorecard()));
        Button(actions, "New r_ound", NewRound);
        Button(actions, "Sound settin_gs", SoundSettings);
        Button(actions, "_Help", ShowHelp);
        Row(panel, "Relie_f choice", relief);
        reliefButton = Button(panel, "_Take relief", TakeRelief);
        Row(panel, "Round histor_y", history);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        panel.Children.Add(status);
        club.SelectionChanged += (_, _) => { if (club.SelectedIndex >= 0) state.SelectedClub = SelectedClub.Name; };
        aim.ValueChanged += (_, _) => state.SelectedAim = (int)aim.Value;
        power.ValueChanged += (_, _) => state.SelectedPower = (int)power.Value;
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F1) { e.Handled = true; ShowHelp(); } };
        ShowState();
        Loaded += (_, _) =>
        {
            club.Focus();
            Announce(resumed is null ? $"New round. {HoleIntroduction()}" : $"Round resumed. {engine.CourseReport(state)}");
            PlayAmbience();
        };
        Closed += (_, _) => sounds.Dispose();
    }

    private GolfClub SelectedClub => GolfEngine.Clubs[Math.Max(0, club.SelectedIndex)];

    private ShotPlan Plan => new(SelectedClub, (int)aim.Value, (int)power.Value);

    private void Preview()
    {
        var preview = engine.Preview(state, Plan);
        Announce(state.Surface == BallSurface.Green
            ? $"The putt rolls between {preview.MinimumCarry} and {preview.MaximumCarry} feet, spreading up to {preview.LateralSpread} feet sideways. {preview.Risk}."
            : $"Carry between {preview.MinimumCarry} and {preview.MaximumCarry} yards, about {preview.ExpectedRoll} yards of roll, up to {preview.LateralSpread} yards sideways. {preview.Risk}.");
    }

    private async void Play()
    {
        var plan = Plan;
        RoundShotOutcome outcome;
        try { outcome = engine.Play(state, plan); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { Announce(exception.Message); return; }
        Save();
        var text = detailed ? outcome.FullResult : outcome.ShortAnnouncement;
        if (state.RoundComplete) text += $" Round complete. {Scorecard()}";
        else if (state.HoleComplete) text += " Choose Next hole to continue.";
        Announce(text);
        if (outcome.FullShot is not null) await sounds.PlayShotAsync(plan.Club, outcome.FullShot, LandingEvent(), plan.AimDegrees);
        else
        {
            sounds.Play(sounds.ImpactEvent(plan.Club));
            await Task.Delay(400);
            if (outcome.Holed) sounds.Play("cup-rattle");
        }
        await Task.Delay(900);
        PlayAmbience();
    }

    /// <summary>The landing sound of the surface where the ball finished; a ball needing relief finished in water.</summary>
    private string LandingEvent() => state.ReliefRequired ? "water-splash" : state.Surface switch
    {
        BallSurface.Rough => "rough-landing",
        BallSurface.Sand => "sand-landing",
        BallSurface.Trees => "tree-impact",
        BallSurface.Green => "green-landing",
        _ => "fairway-landing"
    };

    private void TakeRelief()
    {
        if (relief.SelectedItem is not ComboBoxItem { Tag: PenaltyReliefChoice choice }) { Announce("Choose a relief option first."); return; }
        Announce(engine.ResolvePenaltyRelief(state, choice));
        Save();
    }

    private void NextHole()
    {
        if (engine.AdvanceHole(state))
        {
            Save();
            Announce(HoleIntroduction());
            PlayAmbience();
        }
        else Announce(state.RoundComplete ? $"The round is complete. {Scorecard()}" : "Finish this hole first.");
    }

    private void NewRound()
    {
        store.Delete();
        state = engine.Start(Random.Shared.Next());
        ShowState();
        Announce($"New round. {HoleIntroduction()}");
        PlayAmbience();
    }

    private string HoleIntroduction()
    {
        var hole = SoloRoundEngine.CurrentHole(state);
        return $"Hole {hole.Number}, {hole.Name}. {hole.BasicReport}";
    }

    private string Scorecard()
    {
        if (state.Scores.Count == 0) return "No holes completed yet.";
        var relative = SoloRoundEngine.RelativeToPar(state);
        var holes = state.Scores.Select(score => $"Hole {score.Hole}, par {score.Par}, {score.Strokes} strokes, {SoloRoundEngine.ScoreName(score.Strokes, score.Par)}.");
        return $"{string.Join(" ", holes)} Total {state.Scores.Sum(score => score.Strokes)} strokes, {(relative == 0 ? "even par" : relative < 0 ? $"{-relative} under par" : $"{relative} over par")}.";
    }

    private void SoundSettings()
    {
        var dialog = new SoundSettingsWindow(this, sounds, ambience, sounds.StereoPanning, detailed);
        if (dialog.ShowDialog() != true) return;
        ambience = dialog.CourseAmbience;
        sounds.StereoPanning = dialog.StereoPanning;
        detailed = dialog.DetailedAnnouncements;
        PlayAmbience();
    }

    private void PlayAmbience()
    {
        if (ambience) sounds.Play("course-ambience");
    }

    /// <summary>A finished round is deleted, so the next start begins a new one.</summary>
    private void Save()
    {
        if (state.RoundComplete) store.Delete();
        else store.Save(state);
        ShowState();
    }

    private void ShowState()
    {
        club.SelectedIndex = Math.Max(0, GolfEngine.Clubs.ToList().FindIndex(item => item.Name == state.SelectedClub));
        aim.Value = state.SelectedAim;
        power.Value = state.SelectedPower;
        history.ItemsSource = state.History.ToArray();
        // Only the choices that the pending relief allows are offered, as ReliefInstructions names them.
        var choices = new List<ComboBoxItem>();
        if (state.ReliefRequired)
        {
            choices.Add(Choice("Stroke and distance", PenaltyReliefChoice.StrokeAndDistance));
            choices.Add(Choice(state.UnplayableFromBunker ? "Back on the line in the bunker" : "Back on the line", PenaltyReliefChoice.BackOnLine));
            if (state.PenaltyArea == PenaltyAreaKind.Red || state.ReliefForUnplayableBall) choices.Add(Choice(state.UnplayableFromBunker ? "Lateral in the bunker" : "Lateral", PenaltyReliefChoice.Lateral));
            if (state.UnplayableFromBunker) choices.Add(Choice("Back on the line outside the bunker, two strokes", PenaltyReliefChoice.BackOnLineOutsideBunker));
        }
        relief.ItemsSource = choices;
        relief.SelectedIndex = choices.Count > 0 ? 0 : -1;
        relief.IsEnabled = reliefButton.IsEnabled = state.ReliefRequired;
    }

    private static ComboBoxItem Choice(string text, PenaltyReliefChoice choice) => new() { Content = text, Tag = choice };

    private void ShowHelp() => new AccessibleHelpWindow(this, "Fairway help",
        "Fairway is a nine-hole solo round.\r\n" +
        "Choose a club, aim and power, then Alt+V previews the shot and Enter or Alt+S swings.\r\n" +
        "Aim is in degrees: negative aims left, positive aims right. On the green use the putter; power sets the putt's length.\r\n" +
        "Alt+D describes the club. Alt+R reads the course report. Alt+E reads the scorecard.\r\n" +
        "A ball in a penalty area needs relief: choose an option with Alt+F and take it with Alt+T. Alt+U declares a ball unplayable.\r\n" +
        "Alt+N moves to the next hole once the ball is holed. Alt+O starts a new round. Alt+G opens sound settings.\r\n" +
        "The round is saved after every stroke and resumes when Fairway opens again.").ShowDialog();

    private static void Row(Panel panel, string caption, Control control)
    {
        panel.Children.Add(new Label { Content = caption, Target = control });
        panel.Children.Add(control);
    }

    /// <summary>Engine refusals are announced, never thrown out of a handler.</summary>
    private Button Button(Panel panel, string caption, Action action)
    {
        var button = new Button { Content = caption, Margin = new Thickness(0, 6, 6, 0), Padding = new Thickness(7, 3, 7, 3) };
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { Announce(exception.Message); }
        };
        panel.Children.Add(button);
        return button;
    }

    private void Announce(string message)
    {
        status.Text = message;
        UIElementAutomationPeer.CreatePeerForElement(status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
