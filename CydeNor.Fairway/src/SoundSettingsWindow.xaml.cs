/*
 * Sound settings dialog that applies changes to the shared sound manager at once, so the player
 * hears them while adjusting. The starting Enabled, Volume and StereoPanning values are captured
 * at construction and put back in OnClosed unless OK was pressed. Ambience, stereo and
 * detailed-announcement choices are read back by the caller through the public properties. Each
 * change is echoed through Announce.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CydeNor.Fairway;

public partial class SoundSettingsWindow : Window
{
    private readonly ProceduralSoundManager sounds;
    /// <summary>
    /// Snapshot of the manager's state, restored if the dialog closes without OK.
    /// </summary>
    private readonly bool originalEnabled;
    private readonly double originalVolume;
    private readonly bool originalStereo;
    private bool accepted;

    public bool CourseAmbience => AmbienceBox.IsChecked == true;
    public bool StereoPanning => StereoBox.IsChecked == true;
    public bool DetailedAnnouncements => DetailedAnnouncementsBox.IsChecked == true;

    public SoundSettingsWindow(
        Window owner,
        ProceduralSoundManager sounds,
        bool ambience,
        bool stereo,
        bool detailed)
    {
        InitializeComponent();
        Owner = owner;
        this.sounds = sounds;
        originalEnabled = sounds.Enabled;
        originalVolume = sounds.Volume;
        originalStereo = sounds.StereoPanning;
        GameSoundsBox.IsChecked = sounds.Enabled;
        // The manager holds volume as a fraction and the slider uses percent, so 0.75 shows as 75.
        SoundVolumeSlider.Value = sounds.Volume * 100;
        SoundGuideBox.ItemsSource = ProceduralSoundManager.GuideEvents;
        SoundGuideBox.SelectedIndex = 0;
        AmbienceBox.IsChecked = ambience;
        StereoBox.IsChecked = stereo;
        DetailedAnnouncementsBox.IsChecked = detailed;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => GameSoundsBox.Focus();

    private void GameSoundsChanged(object sender, RoutedEventArgs e)
    {
        sounds.Enabled = GameSoundsBox.IsChecked == true;
        Announce(sounds.Enabled ? "Game sounds on." : "Game sounds off.");
    }

    private void SoundVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Setting the slider in the constructor raises this event before loading; the guard keeps
        // that from writing the volume back or announcing it.
        if (!IsLoaded) return;
        // For example, a slider value of 75 sets Volume to 0.75 and announces "Volume 75 percent."
        sounds.Volume = e.NewValue / 100.0;
        Announce($"Volume {Math.Round(e.NewValue)} percent.");
    }

    private void TestSound_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no guide event is selected.
        if (SoundGuideBox.SelectedItem is not string soundEvent) return;
        sounds.PlayGuideEvent(soundEvent);
        Announce(soundEvent);
    }

    private void StereoChanged(object sender, RoutedEventArgs e)
    {
        sounds.StereoPanning = StereoBox.IsChecked == true;
        Announce(sounds.StereoPanning ? "Stereo panning on." : "Stereo panning off.");
    }

    private async void TestPanning_Click(object sender, RoutedEventArgs e)
    {
        if (!sounds.Enabled)
        {
            Announce("Turn on game sounds before testing panning.");
            return;
        }
        Announce("Panning test. Left, center, right.");
        // The second argument steps -1, 0, 1 to match the announced left, center, right order,
        // with 800 ms between sounds.
        sounds.Play("putter-impact", -1);
        await Task.Delay(800);
        sounds.Play("putter-impact", 0);
        await Task.Delay(800);
        sounds.Play("putter-impact", 1);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Set before DialogResult, because setting DialogResult closes the dialog and runs
        // OnClosed, which must already see the acceptance.
        accepted = true;
        DialogResult = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        if (!accepted)
        {
            sounds.Enabled = originalEnabled;
            sounds.Volume = originalVolume;
            sounds.StereoPanning = originalStereo;
        }
        base.OnClosed(e);
    }

    private void Announce(string message)
    {
        StatusText.Text = message;
        // Also sets the UI Automation name, so assistive technology receives the message as well
        // as the visible text.
        AutomationProperties.SetName(StatusText, message);
    }
}
