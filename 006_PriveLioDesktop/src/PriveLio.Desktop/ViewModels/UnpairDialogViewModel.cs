using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Unpair the store PC from PriveLio Cloud (WL-211), so that a new store PC can be paired with
/// a fresh code in its place.
///
/// The store keeps everything it needs to run — its bills, its stock, its khata, its settings
/// and its backups: only the link to the cloud comes away, and only once every record has been
/// acknowledged.
/// </summary>
public sealed partial class UnpairDialogViewModel : DialogViewModel
{
    private readonly StoreApi Api;
    private readonly CloudStatusDto Cloud;
    private readonly LicenceDto? Licence;

    public UnpairDialogViewModel(StoreApi api, CloudStatusDto cloud, LicenceDto? licence)
    {
        Api = api;
        Cloud = cloud;
        Licence = licence;
    }

    public override string Title => "Unpair this store PC from PriveLio Cloud?";

    public override double Width => 560;

    public string Explanation =>
        "The store PC stops sending sales, stock and khata to PriveLio Cloud, and stops fetching the owner's " +
        "changes from the portal. Everything stays on this PC: bills, stock, khata, settings and backups. " +
        "Its pairing is removed from this PC and the cloud is told, so the portal shows it as unpaired. " +
        "Pairing again later with a new code carries on where it stopped: nothing is sent twice and no " +
        "number is used twice.";

    /// <summary>The store PC will not unpair while events are still waiting to be delivered.</summary>
    public bool HasPending => Cloud.PendingEvents > 0;

    public string PendingText =>
        Cloud.PendingEvents == 1
            ? $"1 record is still waiting to go to PriveLio Cloud. The store PC will not unpair until " +
              $"it has gone: choose Sync now first{(Cloud.Paused ? " (resume sync first)." : ".")}"
            : $"{Cloud.PendingEvents} records are still waiting to go to PriveLio Cloud. The store PC " +
              $"will not unpair until they have gone: choose Sync now first{(Cloud.Paused ? " (resume sync first)." : ".")}";

    public string LicenceText
    {
        get
        {
            var expiry = Licence?.ExpiresAtUtc;
            if (expiry is null)
            {
                return "The licence is renewed only while the store PC is paired: pair it again before the licence it holds runs out.";
            }

            return $"The licence is renewed only while the store PC is paired. The one it holds keeps it " +
                   $"selling until {(Licence!.GraceEndsAtUtc ?? expiry.Value).ToLocalTime():dd MMM yyyy}; pair again before then.";
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirm))]
    private string _confirm = string.Empty;

    [ObservableProperty] private ErrorBag _fieldErrors = ErrorBag.Empty;

    /// <summary>Only once the cashier has typed the word.</summary>
    public bool CanConfirm => Confirm.Trim().Equals("UNPAIR", StringComparison.OrdinalIgnoreCase);

    /// <summary>What the cloud acknowledged; the status card reads the state from the next status fetch.</summary>
    public UnpairResultDto? Unpaired { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        FieldErrors = ErrorBag.Empty;

        if (!CanConfirm)
        {
            FieldErrors = new ErrorBag(new Dictionary<string, string> { ["confirm"] = "Type UNPAIR to confirm." });
            return;
        }

        if (!await TryAsync(async () =>
            {
                Unpaired = await Api.UnpairCloudAsync(new UnpairCloudRequest(Confirm.Trim()));
            }))
        {
            return;
        }

        Complete();
    }

    /// <summary>
    /// Shows the cloud's refusal on the confirmation box, in its own words.
    /// </summary>
    protected override void OnFieldErrors(ApiException ex)
    {
        FieldErrors = ErrorBag.From(ex.Error.Details);
    }
}
