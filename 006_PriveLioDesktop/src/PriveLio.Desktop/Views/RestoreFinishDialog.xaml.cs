using System.Windows.Controls;

namespace PriveLio.Desktop.Views;
public partial class RestoreFinishDialog : UserControl { public RestoreFinishDialog() => InitializeComponent(); }
