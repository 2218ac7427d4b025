using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class TransferDialog : UserControl { public TransferDialog() => InitializeComponent(); }
