/*
 * Code-behind that only loads the sales list view's XAML layout.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class SalesView : UserControl
{
    public SalesView() => InitializeComponent();
}
