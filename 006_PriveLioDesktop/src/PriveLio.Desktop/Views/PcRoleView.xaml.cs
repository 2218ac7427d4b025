/*
 * Code-behind that only builds this control's XAML-defined content on construction.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class PcRoleView : UserControl
{
    public PcRoleView() => InitializeComponent();
}
