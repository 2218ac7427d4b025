/*
 * Code-behind that only runs InitializeComponent to load its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views
{
    public partial class StockView : UserControl
    {
        public StockView() => InitializeComponent();
    }
}
