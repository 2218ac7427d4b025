using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class RestoreScreen : UserControl { public RestoreScreen() => InitializeComponent(); }
