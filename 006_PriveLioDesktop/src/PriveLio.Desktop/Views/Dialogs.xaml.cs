/*
 * Code-behind for four WPF user controls, three of which only load their XAML. The login view also
 * sets the starting keyboard focus. It copies each password box's text into the LoginViewModel
 * held in its DataContext whenever that text changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Views;

public partial class LabelDialog : UserControl
{
    public LabelDialog() => InitializeComponent();
}

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // The focus call is queued on the dispatcher at Input priority, so it runs after the
        // Loaded handler returns rather than inside it.
        InitializeComponent();
        // Start at the name when it is empty, otherwise at the password.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () => Keyboard.Focus(string.IsNullOrEmpty(UsernameBox.Text)
                ? (IInputElement)UsernameBox : PasswordBox));
    }

    // PasswordBox.Password cannot be bound, so forward each change to the view-model.
    private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
        ((LoginViewModel)DataContext).Password = PasswordBox.Password;

    /// <summary>
    /// Like the other handlers, this casts DataContext directly, so it requires a LoginViewModel
    /// there; a null or different DataContext throws on the first change.
    /// </summary>
    private void OnPinChanged(object sender, RoutedEventArgs e) =>
        ((LoginViewModel)DataContext).Pin = PinBox.Password;

    private void OnNewPasswordChanged(object sender, RoutedEventArgs e) =>
        ((LoginViewModel)DataContext).NewPassword = NewPasswordBox.Password;

    private void OnNewPasswordAgainChanged(object sender, RoutedEventArgs e) =>
        ((LoginViewModel)DataContext).NewPasswordAgain = NewPasswordAgainBox.Password;
}

public partial class OpeningBalanceDialog : UserControl
{
    public OpeningBalanceDialog() => InitializeComponent();
}

public partial class OpenShiftDialog : UserControl
{
    public OpenShiftDialog() => InitializeComponent();
}
