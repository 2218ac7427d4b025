/*
 * Pushes each PasswordBox's text into the RestoreWizardViewModel DataContext, because
 * PasswordBox.Password cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Views;

public partial class RestoreWizardDialog : UserControl
{
    public RestoreWizardDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every change; the cast throws unless DataContext is already a
    /// RestoreWizardViewModel.
    /// </summary>
    private void OnBackupPasswordChanged(object sender, RoutedEventArgs e)
    {
        ((RestoreWizardViewModel)DataContext).BackupPassword = ((PasswordBox)sender).Password;
    }

    private void OnOwnerPasswordChanged(object sender, RoutedEventArgs e)
    {
        ((RestoreWizardViewModel)DataContext).OwnerPassword = ((PasswordBox)sender).Password;
    }
}
