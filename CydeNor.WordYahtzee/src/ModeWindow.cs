using System.Windows;
using System.Windows.Controls;

namespace CydeNor.WordYahtzee;

/// <summary>Chooses a local game or online play; Escape cancels.</summary>
public sealed class ModeWindow : Window
{
    public bool Online { get; private set; }

    public ModeWindow()
    {
        Title = "Word Yahtzee";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(20) };
        foreach (var online in new[] { false, true })
        {
            var button = new Button { Content = online ? "Play _online" : "Play a _local game", Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(12) };
            button.Click += (_, _) => { Online = online; DialogResult = true; };
            panel.Children.Add(button);
        }
        panel.Children.Add(new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(8) });
        Content = panel;
        Loaded += (_, _) => ((Button)panel.Children[0]).Focus();
    }
}
