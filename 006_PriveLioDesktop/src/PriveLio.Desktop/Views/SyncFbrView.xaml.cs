using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class SyncFbrView : UserControl { public SyncFbrView() => InitializeComponent(); }
