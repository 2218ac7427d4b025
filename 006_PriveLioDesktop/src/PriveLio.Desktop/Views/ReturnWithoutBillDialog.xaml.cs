/*
 * Code-behind for the return-without-bill dialog; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class ReturnWithoutBillDialog : UserControl
{
    public ReturnWithoutBillDialog() => InitializeComponent();
}
