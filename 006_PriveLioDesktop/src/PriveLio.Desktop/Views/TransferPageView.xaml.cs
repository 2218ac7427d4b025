/*
 * Code-behind that only loads this page's XAML-declared controls.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views
{
    public partial class TransferPageView : UserControl
    {
        public TransferPageView() => InitializeComponent();
    }
}
