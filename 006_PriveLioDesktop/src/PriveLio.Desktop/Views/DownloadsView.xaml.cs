/*
 * Code-behind for the downloads view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class DownloadsView : UserControl
{
    public DownloadsView() => InitializeComponent();
}
