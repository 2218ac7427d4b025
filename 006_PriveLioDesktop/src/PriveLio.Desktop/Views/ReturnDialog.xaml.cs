/*
 * Code-behind that only loads the return dialog's XAML layout.
 */
using System.Windows.Controls;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Views;

public partial class ReturnDialog : UserControl
{
    public ReturnDialog() => InitializeComponent();
}
