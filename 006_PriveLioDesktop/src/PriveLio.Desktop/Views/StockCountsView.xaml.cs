/*
 * Code-behind that does nothing beyond loading the XAML-defined view.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views
{
    public partial class StockCountsView : UserControl
    {
        public StockCountsView() => InitializeComponent();
    }
}
