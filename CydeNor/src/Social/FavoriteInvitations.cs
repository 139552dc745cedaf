/*
 * Shows favourite players as checkboxes in a scrolling group box so the user can pick whom to
 * invite. Load rebuilds the player and checkbox pairs, and Selected reads back the ticked players.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CydeNor.Social;

internal sealed class FavoriteInvitations : GroupBox
{
    private readonly StackPanel options = new();
    private readonly List<(SocialPlayer Player, CheckBox CheckBox)> choices = [];

    public FavoriteInvitations()
    {
        Header = "Favorite players to invite";
        Content = new ScrollViewer { Content = options, MaxHeight = 120 };
    }

    /// <summary>
    /// Rebuilt on each read; comparing the nullable IsChecked with true counts only ticked boxes.
    /// </summary>
    public IReadOnlyList<SocialPlayer> Selected => choices.Where(choice => choice.CheckBox.IsChecked == true)
        .Select(choice => choice.Player).ToArray();

    public void Load(IEnumerable<SocialPlayer> players)
    {
        options.Children.Clear();
        choices.Clear();
        foreach (var player in players.Where(player => player.State == "favorite"))
        {
            var checkBox = new CheckBox { Content = player.DisplayName, IsChecked = false };
            AutomationProperties.SetName(checkBox, "Invite " + player.DisplayName);
            choices.Add((player, checkBox));
            options.Children.Add(checkBox);
        }

        // With no favourites, a note replaces the list, so choices stays empty and Selected
        // returns nothing.
        if (choices.Count == 0)
            options.Children.Add(new TextBlock { Text = "Your Favorites list is empty." });
    }
}
