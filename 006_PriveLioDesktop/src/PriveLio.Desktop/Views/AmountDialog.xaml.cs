using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class AmountDialog : UserControl
{
    public AmountDialog()
    {
        InitializeComponent();

        // A dialog opened in a grid doesn't take keyboard focus by itself,
        // and the POS surface owns the keyboard (global barcode capture).
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            AmountBox.Focus();
            System.Windows.Input.Keyboard.Focus(AmountBox);
            AmountBox.SelectAll();    // a returning cashier's value is retyped, not edited
        });
    }
}
