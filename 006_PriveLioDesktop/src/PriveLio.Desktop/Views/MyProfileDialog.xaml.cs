/*
 * Code-behind for the profile dialog: it copies each of six password boxes into its matching
 * view-model property on every change.
 */
using System.Windows;
using System.Windows.Controls;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Views;

public partial class MyProfileDialog : UserControl
{
    public MyProfileDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cast on each call, so a DataContext of another type throws InvalidCastException.
    /// </summary>
    private MyProfileDialogViewModel Dialog => (MyProfileDialogViewModel)DataContext;

    /// <summary>
    /// PasswordBox.Password is not bindable, so these handlers stand in for binding. Each reads its
    /// sender, so it must stay wired to the box its name matches.
    /// </summary>
    private void OnCurrentChanged(object sender, RoutedEventArgs e) => Dialog.Current = ((PasswordBox)sender).Password;
    private void OnNewChanged(object sender, RoutedEventArgs e) => Dialog.New = ((PasswordBox)sender).Password;
    private void OnAgainChanged(object sender, RoutedEventArgs e) => Dialog.Again = ((PasswordBox)sender).Password;
    private void OnNewPinChanged(object sender, RoutedEventArgs e) => Dialog.NewPin = ((PasswordBox)sender).Password;
    private void OnNewPinAgainChanged(object sender, RoutedEventArgs e) => Dialog.NewPinAgain = ((PasswordBox)sender).Password;
    private void OnPinPasswordChanged(object sender, RoutedEventArgs e) => Dialog.PinPassword = ((PasswordBox)sender).Password;
}
