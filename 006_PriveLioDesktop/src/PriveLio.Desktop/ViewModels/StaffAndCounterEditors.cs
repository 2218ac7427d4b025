using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One row of the PCs & sign-in tab.
/// </summary>
/// <remarks>
/// Most PCs need nothing said about them: no note, muted tone. A certificate that wasn't
/// carried over is worth acting on today (danger); "hasn't fetched the new certificate yet"
/// and "offers this store's update itself" are warnings; a PC that has the new certificate
/// is a success.
/// </remarks>
public sealed record TillRow(TerminalDto Till, string Detail, string? Note, string NoteTone)
{
    /// <summary>
    /// The one place a PC turns into its row: what it's called, what it's running, and what
    /// Settings wants said about it.
    /// </summary>
    public static TillRow Of(TerminalDto t, string? storeVersion)
    {
        if (t.Status == "revoked")
            return new TillRow(t, "Removed", null, NoteTone: "muted");

        var seen = t.LastSeenAtUtc is { } at ? $"Last seen {at.ToLocalTime():dd-MM-yyyy h:mm tt}" : "Not seen yet";
        var version = t.AppVersion is null ? string.Empty : " · PriveLio " + t.AppVersion;

        var older = t.AppVersion is not null && storeVersion is not null
            && ReleaseVersion.TryParse(t.AppVersion, out var mine) && ReleaseVersion.TryParse(storeVersion, out var store)
            && mine < store;

        var (note, tone) = t.Certificate switch
        {
            "missed" => ("Missed the certificate change: pair it again with a new code.", "danger"),
            "not_yet" => ("Has not fetched the new certificate yet.", "warning"),
            "knows_next" => ("Has the new certificate.", "success"),
            _ when older => ("Runs an older PriveLio than this PC (" + storeVersion + "): it offers the update itself.", "warning"),
            _ => ((string?)null, "muted"),
        };
        return new TillRow(t, seen + version, note, tone);
    }
}

/// <summary>
/// Dialog for adding or editing a staff member.
/// </summary>
public sealed partial class StaffEditorDialogViewModel : DialogViewModel
{
    private readonly StoreApi _box;
    private readonly StaffSummaryDto? _existing;
    private readonly Guid? _me;
    private readonly Func<StaffSummaryDto, Task<string?>>? _editPcs;

    public StaffEditorDialogViewModel(StoreApi api, StaffSummaryDto? existing, Guid? me = null,
        Func<StaffSummaryDto, Task<string?>>? editPcs = null)
    {
        _box = api;
        _existing = existing;
        _me = me;
        _editPcs = editPcs;
        _mustChange = true;
        _pcRulesText = _existing?.PcRules ?? "As their role allows (Settings › PCs & sign-in).";
        Roles = new[] { "cashier", "manager", "accountant", "warehouse", "auditor", "owner" };
        _username = _existing?.Username ?? string.Empty;
        _displayName = _existing?.DisplayName ?? string.Empty;
        _role = _existing?.Role ?? "cashier";
        _isActive = _existing?.IsActive ?? true;
        _fieldErrors = ErrorBag.Empty;
        Password = string.Empty;
        Message = string.Empty;
    }

    public override string Title => _existing is null ? "Add staff member" : "Edit " + _existing.DisplayName;
    public override double Width => 520;
    public bool IsNew => _existing is null;
    public bool IsSomeoneElse => _existing is not null && _existing.Id != _me;
    /// <summary>
    /// The checkbox label names the person once there is one to name.
    /// </summary>
    public string MustChangeLabel => _existing is null
        ? "Ask them to choose their own password at the first sign-in"
        : "Ask " + _existing.DisplayName + " to choose their own password at the next sign-in";

    public bool ShowMustChange => IsNew || IsSomeoneElse;

    /// <summary>
    /// What the checkbox means once a password has been typed, which is what the person is
    /// actually about to do.
    /// </summary>
    public string MustChangeHint => IsNew
        ? "They sign in once with the password typed above and choose their own before anything else."
        : "With a new password typed above: they sign in with it once and choose their own before anything else.";

    public bool CanEditPcs => _existing is not null && _editPcs is not null;

    /// <summary>
    /// The PC rules are edited through the callback handed in by the caller, which keeps
    /// that editor out of this ViewModel.
    /// </summary>
    [RelayCommand]
    private async Task EditPcsAsync()
    {
        if (_existing is not null && _editPcs is not null && await _editPcs(_existing) is { } rules)
            PcRulesText = rules;
    }

    public IReadOnlyList<string> Roles { get; }
    public string Password { get; set; }

    // A note about what was just saved.
    public string Message { get; private set; }

    public string RoleHelp => Role switch
    {
        "cashier" => "Bills, customer recoveries, own shift, reprints. No price overrides, returns or reports.",
        "manager" => "Everything except managing staff.",
        "accountant" => "Reports, day book, khata, recoveries and supplier payments.",
        "warehouse" => "Purchases, catalogue and stock adjustments.",
        "auditor" => "Read-only reports and books.",
        _ => "Everything, including staff accounts. Keep owners few.",
    };

    [ObservableProperty] private bool _mustChange;
    [ObservableProperty] private string _pcRulesText;

    [ObservableProperty] private string _username;
    [ObservableProperty] private string _displayName;
    [ObservableProperty] private string _role;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private ErrorBag _fieldErrors;

    partial void OnRoleChanged(string value) => OnPropertyChanged(nameof(RoleHelp));

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        FieldErrors = ErrorBag.Empty;

        if (await TryAsync(async () =>
        {
            if (_existing is null)
            {
                var created = await _box.CreateStaffAsync(new CreateStaffRequest(Username, DisplayName, Role, Password, MustChange));
                Message = MustChange
                    ? created.DisplayName + " can now sign in as '" + created.Username + "' with the password you gave, once: they choose their own at the first sign-in."
                    : created.DisplayName + " can now sign in as '" + created.Username + "'.";
                return;
            }
            await _box.UpdateStaffAsync(_existing.Id, new UpdateStaffRequest(DisplayName, Role, IsActive, _existing.Version));
            // Only somebody else's password can be marked for changing at the next sign-in.
            var mustChange = IsSomeoneElse && MustChange;
            if (Password.Length > 0)
                await _box.ResetPasswordAsync(_existing.Id, new ResetPasswordRequest(Password, MustChange: mustChange));
            Message = Password.Length == 0
                ? DisplayName + " saved."
                : mustChange
                    ? DisplayName + " saved; old sign-ins were ended. At the next sign-in, with the password you gave, they choose their own."
                    : DisplayName + " saved; the new password works now and old sign-ins were ended.";
        }))
        {
            Complete();
        }
    }

    protected override void OnFieldErrors(ApiException ex)
        => FieldErrors = ErrorBag.From(ex.Error.Details);
}

/// <summary>
/// What kind of adjustment and how to talk about it.
/// </summary>
public sealed record KindOption(AdjustmentKindDto Kind, string Label, string Help);

/// <summary>
/// Dialog for adding a new counter (till).
/// </summary>
public sealed partial class CounterEditorDialogViewModel : DialogViewModel
{
    private readonly StoreApi _box;

    public CounterEditorDialogViewModel(StoreApi api)
    {
        _box = api;
        _name = string.Empty;
    }

    public override string Title => "Add counter";
    public override double Width => 440;
    public CounterDetailDto? Saved { get; private set; }

    [ObservableProperty] private string _name;

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (await TryAsync(async () =>
        {
            Saved = await _box.AddCounterAsync(new AddCounterRequest(Name));
        }))
            Complete();
    }
}
