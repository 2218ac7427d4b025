/*
 * Shell code-behind. On each resize it updates the ShellViewModel's narrow flag. It also starts
 * the idle watch when the view loads and stops it when the view unloads.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class ShellView : UserControl
{
    private const double NarrowWidth = 1280;  // below 1280px, switch to the narrow layout

    public ShellView()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
        Loaded += (_, _) => (DataContext as ViewModels.ShellViewModel)?.StartIdleWatch();
        Unloaded += (_, _) => (DataContext as ViewModels.ShellViewModel)?.StopIdleWatch();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Strictly below the limit: a width of 1279 sets IsNarrow true, while exactly 1280 sets it
        // false.
        if (DataContext is ViewModels.ShellViewModel vm)
            vm.IsNarrow = e.NewSize.Width < NarrowWidth;
    }
}
