/*
 * Code-behind for the accounts view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class AccountsView : UserControl
{
    public AccountsView() => InitializeComponent();
}
