/*
 * Code-behind that only loads the returns list view's XAML layout.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class ReturnsView : UserControl
{
    public ReturnsView() => InitializeComponent();
}
