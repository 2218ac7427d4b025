using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class VersionScreen : UserControl { public VersionScreen() => InitializeComponent(); }
