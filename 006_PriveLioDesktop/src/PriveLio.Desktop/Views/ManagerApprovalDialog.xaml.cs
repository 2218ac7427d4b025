/*
 * Code-behind for the manager approval PIN entry: it focuses the PIN box once loaded and copies
 * each change into the view model's Pin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Views;

public partial class ManagerApprovalDialog : UserControl
{
    public ManagerApprovalDialog()
    {
        InitializeComponent();
        // Deferred to Input priority so focus is set after loading finishes, when the box can take
        // keyboard focus.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            DispatcherPriority.Input,
            new Func<IInputElement>(() => Keyboard.Focus(PinBox)));
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so this handler pushes it by hand.
    /// </summary>
    private void OnPinChanged(object sender, System.Windows.RoutedEventArgs e)
        => ((ManagerApprovalDialogViewModel)DataContext).Pin = PinBox.Password;
}
