/*
 * Code-behind that only loads this WPF control's XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views
{
    public partial class ProductPageView : UserControl
    {
        public ProductPageView() => InitializeComponent();
    }
}
