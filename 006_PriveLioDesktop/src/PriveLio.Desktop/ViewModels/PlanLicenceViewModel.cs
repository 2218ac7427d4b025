/*
 * Loads the account snapshot from StoreApi into Account, and every display property on the page is
 * computed from it, so each assignment refreshes the whole page through the change-notification
 * list. LoadAsync fetches it with AccountAsync, while CheckNowAsync calls CheckAccountAsync, then
 * refreshes the shell's status and shows a toast. The wording for the licence's state, plan,
 * payment, dates and limits comes from LicenceWords. The portal links open in the browser, with a
 * warning toast when that fails.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The Plan &amp; licence page: this store PC's state (plan, whether the bill is paid,
/// the licence's dates and limits), where your plan, this PC's licence and the bill
/// come from, and how to buy a plan, pay or get help.
///
/// Buying a plan happens in the owner portal, not here.
/// </summary>
public sealed partial class PlanLicenceViewModel : PageViewModel
{
    private readonly StoreApi _api;

    public PlanLicenceViewModel(ShellViewModel shell, StoreApi api) : base(shell) => _api = api;

    public override string Title => "Plan & licence";

    public override string Subtitle => "Your plan, this PC's licence, billing and support";

    /// <summary>
    /// Any new property that reads Account or Licence must be added to this list, or the page keeps
    /// showing its old value after a load or check.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Licence), nameof(StateLabel), nameof(StateTone), nameof(PlanText), nameof(PaidText),
        nameof(DatesText), nameof(LimitsText), nameof(Usage), nameof(PortalText), nameof(CloudUrl), nameof(HasPlan),
        nameof(NoPlanText), nameof(CloudText), nameof(CareText), nameof(BackupOnlyText), nameof(InstalmentText))]
    public partial AccountDto? Account { get; set; }

    public LicenceDto? Licence => Account?.Licence;

    public string StateLabel => LicenceWords.Label(Licence);

    public string StateTone => LicenceWords.Tone(Licence);

    /// <summary>A licence from PriveLio Cloud says which plan gave it, so the screen can name it.</summary>
    public bool HasPlan => Licence?.PlanName != null;

    public string PlanText => LicenceWords.Plan(Licence);

    public string PaidText => LicenceWords.Paid(Licence);

    public string CloudText => LicenceWords.Cloud(Licence);

    public string CareText => LicenceWords.Care(Licence);

    public string BackupOnlyText => LicenceWords.BackupOnly(Licence);

    public string InstalmentText => LicenceWords.Instalment(Licence);

    public string DatesText => LicenceWords.Dates(Licence);

    public string LimitsText => LicenceWords.Limits(Licence);

    /// <summary>
    /// Only the "not_activated" state gets the pairing advice; every other state, including a null
    /// Licence before loading, gets the no-plan sentence.
    /// </summary>
    public string NoPlanText => Licence?.State == "not_activated"
        ? "This store has no licence from PriveLio Cloud yet, so nothing is limited. "
          + "Pair it with PriveLio Cloud under Sync & FBR to activate it."
        : "This licence names no plan: it was issued before plans, and limits nothing on this PC.";

    /// <summary>The portal's address, shown once so it is easy to read aloud or note down.</summary>
    public string CloudUrl => Account?.Portal.CloudUrl ?? string.Empty;

    public string PortalText
    {
        get
        {
            var p = Account?.Portal;
            // Before an account is loaded there is no portal, so the text is empty rather than
            // naming a blank address.
            if (p == null) return string.Empty;
            return p.Paired
                ? "Choosing or renewing a plan, paying an invoice and asking for help happen in the owner portal "
                  + $"at {p.CloudUrl}. Sign in there with your owner email and password; the licence reaches this "
                  + "PC at its next check."
                : "This store PC is not paired with PriveLio Cloud yet. The owner portal is at "
                  + $"{p.CloudUrl}: sign in there with your owner email, then pair this PC under Sync & FBR.";
        }
    }

    public IReadOnlyList<UsageRow> Usage
    {
        get
        {
            var u = Account?.Usage;
            if (u is null) return Array.Empty<UsageRow>();
            // Builds three rows. The staff row changes meaning when the owner is not counted, and
            // it adds the business-wide note only when StaffTotal is present and differs from
            // MaxStaff. For example, StaffTotal 12 with MaxStaff 5 gives "12 for the whole
            // business, shared between its branches". The tills row passes no maximum, and it
            // carries a note only when tills are not allowed.
            return
            [
                new UsageRow("Counters (tills) open", "bi-shop", u.Counters, u.MaxCounters),
                u.OwnerNotCounted
                    ? new UsageRow("Staff logins", "bi-people", u.Staff, u.MaxStaff,
                        Unit: " staff logins (owner not counted)",
                        More: u.StaffTotal is not { } total || total == u.MaxStaff
                            ? null
                            : $"{total} for the whole business, shared between its branches")
                    : new UsageRow("Staff accounts active", "bi-people", u.Staff, u.MaxStaff),
                new UsageRow("Tills on other PCs", "bi-pc-display", u.Tills, null,
                    u.TillsAllowed ? null : "Not in your plan: tills already paired keep working"),
            ];
        }
    }

    public override async Task LoadAsync()
    {
        await RunAsync(async () => { Account = await _api.AccountAsync(); });
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        // RunAsync returns false when the call fails, so the status refresh and the toast are
        // skipped then.
        if (!await RunAsync(async () => { Account = await _api.CheckAccountAsync(); })) return;
        await Shell.RefreshStatusAsync();
        // Only "active" gives a success toast. Any other state, or a null Licence, shows
        // "Checked." followed by Licence.Detail, which may be empty.
        Shell.Notify(Licence?.State == "active" ? "Licence checked with PriveLio Cloud." : $"Checked. {Licence?.Detail}",
            Licence?.State == "active" ? ToastKind.Success : ToastKind.Info);
    }

    [RelayCommand]
    private void OpenBilling() => Open(Account?.Portal.Billing);

    [RelayCommand]
    private void OpenInvoices() => Open(Account?.Portal.Invoices);

    [RelayCommand]
    private void OpenSupport() => Open(Account?.Portal.Support);

    private void Open(string? url)
    {
        // A null url, as when no account has been loaded, gets the same warning as a browser that
        // failed to open.
        if (url is null || !Browser.Open(url))
            Shell.Notify("The browser could not be opened.", ToastKind.Warning, url);
    }
}
