using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class SupplierReturnsView : UserControl { public SupplierReturnsView() => InitializeComponent(); }
