/*
 * A support-ticket window that checks the details text and the chosen support area and topic,
 * optionally reads a picked screenshot as Base64, and submits it all with the app version through
 * the injected API client. The picked screenshot's path is kept in a field that the browse handler
 * sets and that a successful send or the clear button resets. Every status and error message goes
 * through Announce, which shows it and raises a live-region event so screen readers speak it.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace CydeNor;

public partial class SupportWindow : Window
{
    private readonly TwilightApiClient api;
    private string? screenshotPath;

    public SupportWindow(TwilightApiClient api)
    {
        this.api = api;
        InitializeComponent();
        EmailText.Text = api.EmailAddress;
        Loaded += (_, _) => GameBox.Focus();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        string details = DetailsBox.Text.Trim();
        if (details.Length < 10)
        {
            Announce("Enter at least 10 characters in Details.");
            DetailsBox.Focus();
            return;
        }
        // The item's Tag must be a string, and that string is what gets sent as the support area.
        if (GameBox.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: string game })
        {
            Announce("Choose what you need support with.");
            GameBox.Focus();
            return;
        }
        if (TopicTypeBox.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: string topicType })
        {
            Announce("Choose a topic.");
            TopicTypeBox.Focus();
            return;
        }

        // Disabling blocks a second submission while the awaits run, and finally re-enables the
        // button even after a failure.
        SendButton.IsEnabled = false;
        Announce("Sending support ticket…");
        try
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
            SupportScreenshot? screenshot = null;
            if (!string.IsNullOrWhiteSpace(screenshotPath))
            {
                FileInfo file = new(screenshotPath);
                // The file is checked again because it may have moved or grown since it was
                // picked; these exceptions reach the catch and are announced.
                if (!file.Exists) throw new InvalidOperationException("The selected screenshot could not be found.");
                if (file.Length > 4 * 1024 * 1024) throw new InvalidOperationException("The screenshot must be no larger than 4 MB.");
                // The MIME type comes from the extension only; the file's contents are not
                // inspected.
                string contentType = file.Extension.ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".webp" => "image/webp",
                    _ => throw new InvalidOperationException("The screenshot must be a PNG, JPEG, or WebP image.")
                };
                screenshot = new SupportScreenshot
                {
                    FileName = file.Name,
                    ContentType = contentType,
                    Base64 = Convert.ToBase64String(await File.ReadAllBytesAsync(file.FullName))
                };
            }
            SupportResult result = await api.SubmitSupportAsync(game, topicType, details, screenshot, version);
            // Both Ok and a report are required; the server's Reason becomes the message when one
            // is given.
            if (!result.Ok || result.Report == null) throw new InvalidOperationException(result.Reason ?? "The support ticket could not be sent.");
            // The form is cleared only on success, so a failed send keeps the user's text and
            // screenshot.
            DetailsBox.Clear();
            ClearScreenshot();
            Announce($"Your support ticket is {result.Report.Id}.");
        }
        catch (Exception exception)
        {
            Announce(exception.Message);
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private void BrowseScreenshot_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Choose a screenshot",
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        FileInfo file = new(dialog.FileName);
        // An oversized pick is rejected here and leaves any earlier selection in place.
        if (file.Length > 4 * 1024 * 1024)
        {
            Announce("The screenshot must be no larger than 4 MB.");
            return;
        }
        screenshotPath = file.FullName;
        ScreenshotText.Text = file.Name;
        Announce($"Selected screenshot {file.Name}.");
    }

    private void ClearScreenshot_Click(object sender, RoutedEventArgs e)
    {
        ClearScreenshot();
        Announce("Screenshot cleared.");
    }

    private void ClearScreenshot()
    {
        screenshotPath = null;
        ScreenshotText.Clear();
    }

    private void Announce(string message)
    {
        ResultText.Text = message;
        // Setting the name makes assistive technology read the new message rather than stale text.
        System.Windows.Automation.AutomationProperties.SetName(ResultText, message);
        // An existing peer is reused, or one is created, so the live-region event can always be
        // raised.
        System.Windows.Automation.Peers.AutomationPeer peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(ResultText) ?? new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(ResultText);
        peer.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }
}
