using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class SupplierEditorDialog : UserControl { public SupplierEditorDialog() => InitializeComponent(); }
