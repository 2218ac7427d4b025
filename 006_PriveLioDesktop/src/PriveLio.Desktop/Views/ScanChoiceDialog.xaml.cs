/*
 * Lets the cashier pick among several candidates for one scan. The list takes focus on load. A
 * mouse-button handler and the Enter key both run the view model's choose command with its current
 * selection.
 */
using System.Windows.Controls;
using System.Windows.Input;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Views;

public partial class ScanChoiceDialog : UserControl
{
    public ScanChoiceDialog()
    {
        InitializeComponent();
        // The list defaults to the first candidate, so Enter chooses at once.
        Loaded += (_, _) => Matches.Focus();
    }

    /// <summary>
    /// The cast is unchecked, so both handlers require the DataContext to be a
    /// ScanChoiceDialogViewModel.
    /// </summary>
    private ScanChoiceDialogViewModel Vm => (ScanChoiceDialogViewModel)DataContext;

    private void OnChoose(object sender, MouseButtonEventArgs e) =>
        Vm.ChooseCommand.Execute(Vm.Selected);

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Vm.ChooseCommand.Execute(Vm.Selected);
            // Marks Enter as handled so no other handler acts on the same keypress after the
            // choice.
            e.Handled = true;
        }
    }
}
