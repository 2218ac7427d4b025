/*
 * Lets the user edit the fiscal integration profile, seeded from an existing TaxProfileDto and
 * saved through StoreApi. The constructor copies the loaded profile into observable fields,
 * turning null text into empty strings and selecting the matching route and behaviour options.
 * ConfirmAsync builds a save request from the bound values, passing the loaded version as the
 * expected one, and calls Complete only when TryAsync reports success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The fiscal integration's configuration form. It holds the tax numbers,
/// the registered name and address, the signing route and whether invoices
/// may be queued during an outage. In test mode it also holds the scripted
/// answer (Behaviour) that the simulated authority gives to every invoice.
/// </summary>
public sealed partial class FiscalProfileDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly TaxProfileDto _current;

    public IReadOnlyList<ChoiceOption> Routes { get; } = new[]
    {
        new ChoiceOption("fbr_pos", "FBR POS"),
        new ChoiceOption("digital_invoicing", "Digital Invoicing"),
    };

    public IReadOnlyList<ChoiceOption> Behaviours { get; } = new[]
    {
        new ChoiceOption("accept", "Accept every invoice"),
        new ChoiceOption("reject", "Reject every invoice"),
        new ChoiceOption("timeout", "Lose the answer (unknown outcome)"),
        new ChoiceOption("down", "Be unreachable"),
    };

    public FiscalProfileDialogViewModel(StoreApi api, TaxProfileDto current)
    {
        _api = api;
        _current = current;
        // Test mode is on only when the stored mode is exactly "mock". Any other mode shows as
        // off, and saving while it is off writes "disabled".
        _testMode = current.Mode == "mock";
        // First throws when current.Route matches neither listed route. Behaviour, by contrast,
        // falls back to the first option, "accept".
        _route = Routes.First(r => r.Value == current.Route);
        _behaviour = Behaviours.FirstOrDefault(b => b.Value == current.MockBehaviour) ?? Behaviours[0];
        _ntn = current.Ntn ?? string.Empty;
        _strn = current.Strn ?? string.Empty;
        _registeredName = current.RegisteredName ?? string.Empty;
        _registeredAddress = current.RegisteredAddress ?? string.Empty;
        _outageQueue = current.OutageQueueAllowed;
    }

    public override string Title => "FBR integration: test mode";
    public override double Width => 600;

    [ObservableProperty]
    private bool _testMode;

    [ObservableProperty]
    private ChoiceOption _route;

    [ObservableProperty]
    private ChoiceOption _behaviour;

    [ObservableProperty]
    private string _ntn;

    [ObservableProperty]
    private string _strn;

    [ObservableProperty]
    private string _registeredName;

    [ObservableProperty]
    private string _registeredAddress;

    [ObservableProperty]
    private bool _outageQueue;

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // A loaded version of 0 is sent as a null ExpectedVersion, while any other version, such
        // as 3, is sent as is. The behaviour value is sent even when test mode is off.
        if (await TryAsync(() => _api.SaveTaxProfileAsync(new SaveTaxProfileRequest(
                TestMode ? "mock" : "disabled",
                Route.Value,
                Ntn, Strn,
                RegisteredName, RegisteredAddress,
                EffectiveFrom: null,
                OutageQueueAllowed: OutageQueue,
                MockBehaviour: Behaviour.Value,
                ExpectedVersion: _current.Version != 0 ? _current.Version : null))))
        {
            // When TryAsync returns false, this call is skipped, so the form keeps the user's
            // edits.
            Complete();
        }
    }
}
