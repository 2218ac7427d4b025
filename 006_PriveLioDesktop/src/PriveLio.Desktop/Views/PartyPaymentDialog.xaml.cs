/*
 * Code-behind whose only job is building the XAML-defined control content.
 */
using System.Windows.Controls;

namespace PriveLio.Desktop.Views;

public partial class PartyPaymentDialog : UserControl
{
    public PartyPaymentDialog() => InitializeComponent();
}
