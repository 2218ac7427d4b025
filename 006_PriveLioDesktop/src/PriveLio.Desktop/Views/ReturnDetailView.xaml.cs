/*
 * Code-behind that only loads the return detail view's XAML layout.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class ReturnDetailView : UserControl
{
    public ReturnDetailView() => InitializeComponent();
}
