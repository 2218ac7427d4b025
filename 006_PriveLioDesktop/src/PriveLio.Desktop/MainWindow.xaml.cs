/*
 * Code-behind for the main window; it only loads the XAML.
 */
using System.Windows;

namespace PriveLio.Desktop;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
