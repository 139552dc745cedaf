/*
 * Modal dialog that gathers a table name and visibility and, for private tables only, typed
 * invitation names and favorites picked from the social relationships. Create closes it with
 * DialogResult true once the trimmed name has three or more characters. The caller then reads
 * Settings, an anonymous object of plain values.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CydeNor.Social;

namespace CydeNor.WordYahtzee;

/// <summary>Collects a party-table name, visibility, and invitation list.</summary>
internal sealed class TableSettingsWindow : Window
{
    private readonly TextBox name = new() { MaxLength = 40 };
    private readonly ComboBox visibility = new() { ItemsSource = new[] { "Public", "Private — favorites and invited players" }, SelectedIndex = 0 };
    private readonly TextBox invitations = new() { IsEnabled = false };
    private readonly FavoriteInvitations favorites = new() { IsEnabled = false };

    public TableSettingsWindow(Window owner, SocialApi social)
    {
        Owner = owner; Title = "Create Word Yahtzee table"; Width = 480; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var layout = new StackPanel { Margin = new Thickness(18) };
        // Each Row adds a Label whose Target is the control, so the underscored access key in the
        // caption moves focus to that control.
        Row("Table _name", name); Row("_Visibility", visibility); layout.Children.Add(favorites); Row("_Invited display names, separated by commas", invitations);
        // Invitations and favorites stay editable only while the private option (index 1) is
        // selected.
        visibility.SelectionChanged += (_, _) => favorites.IsEnabled = invitations.IsEnabled = visibility.SelectedIndex == 1;
        var create = new Button { Content = "_Create table", IsDefault = true, Margin = new Thickness(0, 12, 0, 0) };
        create.Click += (_, _) =>
        {
            if (name.Text.Trim().Length < 3) { MessageBox.Show(this, "Enter a table name with at least three characters.", Title); name.Focus(); return; }
            DialogResult = true;
        };
        layout.Children.Add(create);
        layout.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        Content = layout;
        // Relationships load after the window appears; any failure leaves favorites empty and
        // changes its header instead of closing the dialog.
        Loaded += async (_, _) =>
        {
            name.Focus();
            try { favorites.Load(await social.RelationshipsAsync()); }
            catch (Exception) { favorites.Header = "Favorites are temporarily unavailable"; }
        };

        void Row(string caption, Control control)
        {
            var label = new Label { Content = caption, Target = control };
            layout.Children.Add(label);
            layout.Children.Add(control);
        }
    }

    /// <summary>
    /// Text typed before switching back to Public is dropped, because a public table always sends
    /// empty invitation and friend arrays. Invitations split on commas with blanks trimmed and
    /// removed, so "a, ,b" yields two entries.
    /// </summary>
    public object Settings => new
    {
        name = name.Text.Trim(),
        visibility = visibility.SelectedIndex == 1 ? "private" : "public",
        invitations = visibility.SelectedIndex == 1 ? invitations.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>(),
        friendAccountIds = visibility.SelectedIndex == 1 ? favorites.Selected.Select(player => player.AccountId).ToArray() : Array.Empty<string>()
    };
}
