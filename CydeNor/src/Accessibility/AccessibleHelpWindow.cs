using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CydeNor.Accessibility;

/// <summary>
/// A modal help window: the text sits in a read-only, focusable box so a screen reader can review
/// it line by line, and Escape or Close returns to the owner.
/// </summary>
public sealed class AccessibleHelpWindow : Window
{
    public AccessibleHelpWindow(Window owner, string title, string text)
    {
        Owner = owner;
        Title = title;
        Width = 650;
        Height = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var content = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(12)
        };
        var close = new Button { Content = "_Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12, 0, 12, 12) };
        close.Click += (_, _) => Close();
        var root = new DockPanel();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(content);
        Content = root;
        ContentRendered += (_, _) => content.Focus();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
    }
}
