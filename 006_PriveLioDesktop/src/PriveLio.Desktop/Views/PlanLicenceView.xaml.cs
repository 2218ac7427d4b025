/*
 * Code-behind for the plan and licence view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class PlanLicenceView : UserControl
{
    public PlanLicenceView() => InitializeComponent();
}
