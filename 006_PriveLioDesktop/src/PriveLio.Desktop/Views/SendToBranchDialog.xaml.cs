/*
 * Code-behind that only loads the send-to-branch dialog's XAML layout.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class SendToBranchDialog : UserControl
{
    public SendToBranchDialog() => InitializeComponent();
}
