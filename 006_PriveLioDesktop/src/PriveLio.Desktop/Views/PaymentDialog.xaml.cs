/*
 * Code-behind that builds its XAML content and, once loaded, moves keyboard focus into CashBox
 * with its text selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PriveLio.Desktop.Views;

public partial class PaymentDialog : UserControl
{
    public PaymentDialog()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Put the cursor straight into the amount the cashier tendered.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            CashBox.Focus();
            Keyboard.Focus(CashBox);
            // Selecting everything lets typed digits replace any prefilled amount.
            CashBox.SelectAll();
        });
    }
}
