/*
 * Code-behind for the roles view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class RolesView : UserControl
{
    public RolesView() => InitializeComponent();
}
