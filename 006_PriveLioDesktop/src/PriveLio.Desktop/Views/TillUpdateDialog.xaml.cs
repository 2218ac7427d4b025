using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class TillUpdateDialog : UserControl { public TillUpdateDialog() => InitializeComponent(); }
