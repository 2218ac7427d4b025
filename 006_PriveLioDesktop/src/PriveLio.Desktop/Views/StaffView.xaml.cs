/*
 * Staff list code-behind. A mouse-button handler on the grid opens the selected staff member
 * through the page view model's edit command.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace PriveLio.Desktop.Views;

public partial class StaffView : UserControl
{
    public StaffView()
    {
        InitializeComponent();
    }

    private void OnEditStaff(object sender, MouseButtonEventArgs e)
    {
        // With no row selected the handler does nothing, so the command never receives null.
        if (StaffGrid.SelectedItem != null)
        {
            ((ViewModels.StaffPageViewModel)DataContext).EditStaffCommand.Execute(StaffGrid.SelectedItem);
        }
    }
}
