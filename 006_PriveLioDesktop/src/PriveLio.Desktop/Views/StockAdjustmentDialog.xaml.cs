/*
 * Code-behind that only loads the stock adjustment dialog's XAML layout.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class StockAdjustmentDialog : UserControl
{
    public StockAdjustmentDialog() => InitializeComponent();
}
