using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class TerminalCodeDialog : UserControl { public TerminalCodeDialog() => InitializeComponent(); }
