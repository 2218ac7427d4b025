using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class SupplierCreditDialog : UserControl { public SupplierCreditDialog() => InitializeComponent(); }
