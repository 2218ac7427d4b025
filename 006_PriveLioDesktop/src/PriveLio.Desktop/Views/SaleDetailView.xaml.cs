/*
 * Code-behind that only loads the sale detail view's XAML layout.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class SaleDetailView : UserControl
{
    public SaleDetailView() => InitializeComponent();
}
