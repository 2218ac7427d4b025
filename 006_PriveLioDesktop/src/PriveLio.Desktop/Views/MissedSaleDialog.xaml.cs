using System.Windows.Controls;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Views;

public partial class MissedSaleDialog : UserControl
{
    public MissedSaleDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // A returning cashier may have left a count in the remembered
            // quantity — focus lands on it, with the caret at the end.
            var target = DataContext is MissedSaleDialogViewModel vm && vm.HasItem
                ? QtyBox
                : Words;
            target.Focus();
            System.Windows.Input.Keyboard.Focus(target);
            target.CaretIndex = target.Text.Length;
        });
    }
}
