/*
 * Dialog that lets the player pick a partner seat from a list of labelled seats, with the current
 * partner preselected. Enter on a selected entry stores its seat in SelectedSeat and ends the
 * dialog with a true result. Escape closes it with SelectedSeat left null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CydeNor.Euchre;

public sealed record PartnerChoice(int Seat, string Label);

public partial class PartnerChoiceWindow : Window
{
    public int? SelectedSeat { get; private set; }

    public PartnerChoiceWindow(IEnumerable<PartnerChoice> choices, int currentPartnerSeat)
    {
        InitializeComponent();
        var choiceList = choices.ToList();
        PartnerList.ItemsSource = choiceList;
        // FindIndex returns -1 when no choice matches the current partner seat, so Math.Max falls
        // back to the first entry. For example, seat 5 missing from the list gives Max(0, -1) = 0.
        PartnerList.SelectedIndex = Math.Max(0, choiceList.FindIndex(choice => choice.Seat == currentPartnerSeat));
        Loaded += (_, _) => PartnerList.Focus();
        PreviewKeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key != Key.Escape)
                return;

            eventArgs.Handled = true;
            Close();
        };
    }

    private void PartnerList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || PartnerList.SelectedItem is not PartnerChoice choice)
            return;

        e.Handled = true;
        SelectedSeat = choice.Seat;
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }
}
