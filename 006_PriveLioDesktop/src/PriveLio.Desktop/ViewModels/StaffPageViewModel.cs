/*
 * Backs the staff and counters page by loading counters, and depending on the signed-in person's
 * permissions, paired tills with LAN and certificate state and the staff list, from the store API.
 * The observable Tills, Certificates and Lan fields hold the last loaded data, and the bool and
 * text properties shown on the page are computed from them. Each command confirms with a dialog
 * where needed, calls the API through RunAsync, and reloads the page with LoadAsync when the call
 * succeeds. Changes to counters and PC rules also refresh the shell's status.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Who can sign in, their role, and what that role may do, together with the counters and
/// paired tills of this store.
/// </summary>
public sealed partial class StaffPageViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;

    /// <summary>
    /// Assigning Tills raises change notifications for StorePcPinSignIn and HasStorePc, so their
    /// bindings refresh without a separate call.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StorePcPinSignIn), "HasStorePc")]
    private TerminalsDto? _tills;

    /// <summary>
    /// Assigning Certificates refreshes all four certificate-derived properties. Both LoadAsync and
    /// RotateCertificateAsync set it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasCertificate), nameof(CertificateText), nameof(CertificatePlan), nameof(CanRotate))]
    private LanCertificatesDto? _certificates;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(LanEnabled), nameof(LanText))]
    private LanStatusDto? _lan;

    /// <summary>Whether staff may sign in with a PIN on the store PC.</summary>
    public bool StorePcPinSignIn => Tills?.StorePcPinSignIn ?? false;
    public bool HasStorePc => Tills?.StorePcId is not null;

    /// <summary>Switches PIN sign-in on the store PC on or off.</summary>
    [RelayCommand]
    private Task ToggleStorePcPinAsync()
    {
        // When no store PC is paired, there is nothing to switch, so this returns an already
        // completed task.
        if (Tills?.StorePcId is not { } id) return Task.CompletedTask;
        return SetPinSignInAsync(id, "the store PC", !StorePcPinSignIn);
    }

    /// <summary>Switches PIN sign-in on a till on or off.</summary>
    [RelayCommand]
    private Task ToggleTillPinAsync(TerminalDto? till)
    {
        // The requested state is the opposite of the till's flag as last loaded. For example, a
        // till loaded with PinSignIn true is sent false.
        return till is null ? Task.CompletedTask : SetPinSignInAsync(till.Id, till.Name, !till.PinSignIn);
    }

    private async Task SetPinSignInAsync(Guid id, string name, bool on)
    {
        // The toast text is chosen by the target state. The page is reloaded only when RunAsync
        // reports success, so the shown flags match the server.
        if (await RunAsync(() => _api.SetPinSignInAsync(id, on),
            on ? "Staff may now sign in with a PIN on " + name + "."
               : "PIN sign-in is off on " + name + "; passwords still work."))
        {
            await LoadAsync();
        }
    }

    public StaffPageViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell)
    {
        _api = api;
        _session = session;
        // All four collections start empty and stay in place. LoadAsync clears and refills them
        // rather than replacing them, so bindings keep the same instances.
        TillRows = [];
        Staff = [];
        Counters = [];
        Terminals = [];
    }

    public ObservableCollection<TillRow> TillRows { get; }

    public bool HasCertificate => Certificates?.Current is not null;
    /// <summary>Rotating the store's certificate needs its own permission.</summary>
    public bool CanRotate => HasCertificate && _session.Can("lan.certificate");

    /// <summary>
    /// This is empty when no current certificate is loaded. Otherwise it shows the grouped
    /// fingerprint and the expiry date in local time, as day-month-year.
    /// </summary>
    public string CertificateText
    {
        get
        {
            var current = Certificates?.Current;
            return current is null
                ? string.Empty
                : $"Certificate {Group(current.Fingerprint)}, valid until {current.NotAfterUtc.ToLocalTime():dd-MM-yyyy}. Tills check this PC by it; a new one is announced to them before it is used.";
        }
    }

    /// <summary>
    /// A pending next certificate with a switch time takes precedence over the previous one's grace
    /// period. If neither pair of values is complete, this returns null.
    /// </summary>
    public string? CertificatePlan
    {
        get
        {
            var certificates = Certificates;
            if (certificates is null) return null;
            if (certificates.Next is not null && certificates.SwitchAtUtc is { } switchAt)
            {
                return $"A new certificate ({Group(certificates.Next.Fingerprint)}) is announced. This PC uses it once every till has it, and by {switchAt.ToLocalTime():dd-MM-yyyy h:mm tt} at the latest.";
            }
            return certificates.Previous is not null && certificates.PreviousUntilUtc is { } standDownAt
                ? $"The certificate changed. Until {standDownAt.ToLocalTime():dd-MM-yyyy}, a till that missed the change is still shown the old one so it can learn the new one."
                : null;
        }
    }

    /// <summary>The first sixteen characters of the fingerprint in four groups of four.</summary>
    private static string Group(string fingerprint) => fingerprint.Length >= 16
        ? $"{fingerprint[..4]} {fingerprint[4..8]} {fingerprint[8..12]} {fingerprint[12..16]}"
        : fingerprint;

    [RelayCommand]
    private async Task RotateCertificateAsync()
    {
        // Rotation goes ahead only if the person confirms. Cancelling leaves everything unchanged.
        var confirmed = await Shell.ShowDialogAsync(new ConfirmDialogViewModel(
            "Change the tills' certificate now?",
            "A new certificate is made and announced to the paired tills over the connection they already trust; this PC uses it once every till has it, and within the hour at the latest. Tills that are switched off meanwhile are still shown the old one for 30 days at their last address, so they can learn the new one. A till that misses all that asks to be paired again.",
            "Rotate now"));
        if (!confirmed) return;
        // The certificates returned by the rotate call are assigned at once, so the page updates
        // before the full reload. The null message leaves the success toast to the Notify call
        // below.
        if (await RunAsync(async () => Certificates = (await _api.RotateCertificateAsync()).Certificates,
            null))
        {
            Shell.Notify("A new certificate is announced to the tills.", ToastKind.Success,
                "They switch without being paired again.");
            await LoadAsync();
        }
    }

    public override string Title => "Staff & counters";
    public override string Subtitle => "Who can sign in, what they may do, and the tills of this branch";

    public ObservableCollection<StaffSummaryDto> Staff { get; }
    public ObservableCollection<CounterDetailDto> Counters { get; }
    public ObservableCollection<TerminalDto> Terminals { get; }

    public bool CanManageStaff => _session.Can("staff.manage");
    public bool CanConfigure => _session.Can("store.configure");
    public bool LanEnabled => Lan?.Enabled ?? false;

    public string LanText
    {
        get
        {
            var lan = Lan;
            if (lan is { Enabled: true })
            {
                return lan.Addresses is { Count: > 0 }
                    ? "Allowed. On the till PC, connect to " + string.Join(" or ", lan.Addresses) + "."
                    : "Allowed, but this PC has no network address right now. Check its network cable or Wi-Fi.";
            }
            // When the LAN is off or unknown, the instructions depend on whether
            // Installation.IsStorePc is set.
            return Installation.IsStorePc
                ? "Not allowed yet. Run PriveLio Setup on this PC again (as an administrator) and tick \"Extra tills on the shop network will connect to this PC\"."
                : "Not allowed yet. Set Store:Lan:Enabled to true in the StoreHost settings, restart it, and allow port 47522 in Windows Firewall.";
        }
    }

    /// <summary>
    /// Counters are always loaded. Tills, LAN and certificates are loaded only with
    /// store.configure, and staff only with staff.manage. Each list is cleared before its
    /// permission check, so without the permission it stays empty.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        Counters.Clear();
        foreach (var counter in await _api.CountersAsync()) Counters.Add(counter);
        Terminals.Clear();
        TillRows.Clear();
        if (CanConfigure)
        {
            // One call supplies tills, LAN status, certificate state and the server version. Lan,
            // Tills and Certificates are all taken from that single response.
            var till = await _api.TerminalsAsync();
            Lan = till.Lan;
            Tills = till;
            Certificates = till.Certificates;
            TillRows.Clear();
            foreach (var terminal in till.Terminals)
            {
                Terminals.Add(terminal);
                // Each row is built from the terminal and the store server's version.
                TillRows.Add(TillRow.Of(terminal, till.StoreServerVersion));
            }
        }
        Staff.Clear();
        if (CanManageStaff)
        {
            foreach (var user in await _api.StaffAsync()) Staff.Add(user);
        }
    });

    [RelayCommand]
    private async Task EditStaffAsync(StaffSummaryDto? staff)
    {
        // The person's own PC access is offered only where the store has PC access rules.
        var dialog = new StaffEditorDialogViewModel(_api, staff, _session.Staff.Id,
            _session.Store.PcAccess?.People is null ? null : EditPcsAsync);
        // Only a confirmed dialog shows the editor's message and reloads the staff list.
        if (await Shell.ShowDialogAsync(dialog))
        {
            Shell.Notify(dialog.Message, ToastKind.Success);
            await LoadAsync();
        }
    }

    /// <summary>
    /// This returns the saved rules' summary, or null when the dialog is cancelled or nothing was
    /// saved. Callers treat non-null as "something changed".
    /// </summary>
    private async Task<string?> EditPcsAsync(StaffSummaryDto staff)
    {
        var dialog = new PersonPcRulesDialogViewModel(_api, staff.Id, staff.DisplayName);
        // The dialog loads its current rules before it is shown.
        await dialog.LoadAsync();
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Saved is not { } saved) return null;
        Shell.Notify($"{staff.DisplayName}: {saved.Summary}.", ToastKind.Success,
            "The store server applies it at every sign-in and request.");
        await Shell.RefreshStatusAsync();
        return saved.Summary;
    }

    /// <summary>Edits which PCs one person works at. Only where the store has PC access rules.</summary>
    public bool CanEditPcs => CanManageStaff && _session.Store.PcAccess?.People is not null;

    [RelayCommand]
    private async Task EditStaffPcsAsync(StaffSummaryDto? staff)
    {
        // The page reloads only when rules were actually saved.
        if (staff is not null && await EditPcsAsync(staff) is not null) await LoadAsync();
    }

    [RelayCommand]
    private async Task AddCounterAsync()
    {
        var dialog = new CounterEditorDialogViewModel(_api);
        // A confirmed dialog is treated as having a saved counter, whose Name and Code fill the
        // toast. The shell status is refreshed before the page reloads.
        if (await Shell.ShowDialogAsync(dialog))
        {
            // The counter's printer is chosen on the PC itself.
            Shell.Notify(dialog.Saved.Name + " added as " + dialog.Saved.Code
                + ". Choose it on that PC under Settings → Printers on this PC.",
                ToastKind.Success);
            await Shell.RefreshStatusAsync();
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task AddTillAsync()
    {
        TerminalPairingCodeDto? code = null;
        // code stays null unless the request succeeds. The pairing code dialog is shown only when
        // a code came back, and the page reloads after it closes, whatever the result.
        if (await RunAsync(async () => code = await _api.TerminalCodeAsync()) && code is not null)
        {
            await Shell.ShowDialogAsync(new TerminalCodeDialogViewModel(code));
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task RevokeTillAsync(TerminalDto? till)
    {
        // A null till, or declining the confirmation, returns before any API call.
        if (till is null || !await Shell.ShowDialogAsync(new ConfirmDialogViewModel(
            "Remove " + till.Name + "?",
            till.Name + " stops working with this store at once and anyone signed in there is signed out. A bill in progress stays on that PC. To use it again, pair it with a new code.",
            "Remove till")))
        {
            return;
        }
        await RunAsync(() => _api.RevokeTerminalAsync(till.Id), till.Name + " can no longer reach this store.");
        // The reload runs whether or not the revoke call succeeded.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ToggleCounterAsync(CounterDetailDto? counter)
    {
        if (counter is null) return;
        // The counter's current name is sent with IsActive flipped, and the toast wording follows
        // the old state. For example, an active counter is sent false and "deactivated" is
        // reported.
        if (await RunAsync(() => _api.UpdateCounterAsync(counter.Id,
            new UpdateCounterRequest(counter.Name, !counter.IsActive)),
            counter.IsActive ? counter.Name + " deactivated." : counter.Name + " is active again."))
        {
            await Shell.RefreshStatusAsync();
            await LoadAsync();
        }
    }
}

/// <summary>One account a drawer can be assigned to.</summary>
public sealed record AccountOption(string Code, string Label, string Type);
