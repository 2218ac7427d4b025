/*
 * Code-behind whose only job is loading the view's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views
{
    public partial class TransfersView : UserControl
    {
        public TransfersView() => InitializeComponent();
    }
}
