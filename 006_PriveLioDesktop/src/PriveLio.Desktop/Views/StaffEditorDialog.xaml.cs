/*
 * Staff editor code-behind. The password box can't be bound, so every change is copied into the
 * view model's Password.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class StaffEditorDialog : UserControl
{
    public StaffEditorDialog()
    {
        InitializeComponent();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
        ((ViewModels.StaffEditorDialogViewModel)DataContext).Password = ((PasswordBox)sender).Password;
}
