/*
 * Dialog that asks whether to play alone or with a partner. Either button records the answer in
 * GoAlone and closes the window, and Escape closes it without an answer.
 */
using System.Windows;
using System.Windows.Input;

namespace CydeNor.Euchre;

public partial class LoneChoiceWindow : Window
{
    /// <summary>
    /// Stays null when the window is closed by Escape or by any means other than the two buttons.
    /// </summary>
    public bool? GoAlone { get; private set; }

    public LoneChoiceWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => PartnerButton.Focus();
        PreviewKeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key != Key.Escape)
                return;

            eventArgs.Handled = true;
            Close();
        };
    }

    private void Partner_Click(object sender, RoutedEventArgs e)
    {
        GoAlone = false;
        Close();
    }

    private void Alone_Click(object sender, RoutedEventArgs e)
    {
        GoAlone = true;
        Close();
    }
}
