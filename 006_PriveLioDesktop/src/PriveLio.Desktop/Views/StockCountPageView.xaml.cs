/*
 * Code-behind whose constructor just loads the page's XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views
{
    public partial class StockCountPageView : UserControl
    {
        public StockCountPageView() => InitializeComponent();
    }
}
