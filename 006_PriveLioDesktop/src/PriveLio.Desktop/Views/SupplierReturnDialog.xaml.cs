using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class SupplierReturnDialog : UserControl { public SupplierReturnDialog() => InitializeComponent(); }
