using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    // ---------------- Gateway card readers ----------------

    public ObservableCollection<GatewayProviderRow> GatewayRows { get; }

    // The section belongs to Payments, and to it only where a provider
    // was set up.
    public bool ShowsGatewaySection => IsPayments && HasGatewaySettings;

    public IReadOnlyList<ChoiceItem> SimulatorBehaviourOptions { get; }

    public ObservableCollection<JazzCashSetupRow> JazzCashRows { get; }
    public bool ShowsJazzCash => JazzCashRows.Count > 0;

    public bool IsShopOwner => _session.Login?.Staff.Role == "owner";

    public string RealMoneyConfirmationHint => "Type TAKE REAL PAYMENTS";
}
