/*
 * Code-behind that only builds the dialog's XAML-defined content.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views
{
    public partial class StockCountDialog : UserControl
    {
        public StockCountDialog() => InitializeComponent();
    }
}
