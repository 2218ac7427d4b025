/*
 * First-run setup code-behind. On every change it copies both password boxes, the password and its
 * repeat, into the SetupViewModel.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class SetupView : UserControl
{
    public SetupView()
    {
        InitializeComponent();
    }

    // PasswordBox.Password isn't bindable — copy it into the VM on change.
    private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
        ((ViewModels.SetupViewModel)DataContext).Password = ((PasswordBox)sender).Password;

    /// <summary>
    /// Feeds the confirmation box into PasswordAgain, kept separate so the view model can compare
    /// the two.
    /// </summary>
    private void OnPasswordAgainChanged(object sender, RoutedEventArgs e) =>
        ((ViewModels.SetupViewModel)DataContext).PasswordAgain = ((PasswordBox)sender).Password;
}
