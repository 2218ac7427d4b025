/*
 * Shows the store's fixed roles and lets someone with staff.manage change three powers per role:
 * the per-line discount ceiling, the right to switch a bill's prices, and the right to record the
 * owner's own cash. DiscountWords turns a role's discount record into a sentence and works out the
 * ceiling a till may grant a role. LoadAsync refills Roles from the API and reselects a role; each
 * new selection resets the edit fields and errors from that role's records. Each save sends the
 * edited value with the record's Version, shows validation or version-mismatch errors beside its
 * field, and on success reloads the list and posts a toast.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// Поясняет размер скидки роли словами.
public static class DiscountWords
{
    /// <summary>
    /// A null record gives empty text. A null Limit means no ceiling, worded separately for
    /// "owner". A Limit without an OwnLimit is the shop-wide ceiling. Example: Limit 12.5 with
    /// OwnLimit 12.5 reads "Up to 12.5 % off a line".
    /// </summary>
    public static string Of(RoleDiscountLimitDto? d) => d is null ? string.Empty
        : d.Limit is null
            ? d.Role == "owner" ? "Any discount (the owner)" : "Any discount (may change prices)"
            : d.OwnLimit is null ? $"Up to {d.Limit:0.##} % off a line (the shop's limit)"
                : $"Up to {d.Limit:0.##} % off a line";

    /// <summary>
    /// Размер скидки, который касса вправе дать роли: ограничение роли, иначе (когда ограничений нет,
    /// всем, кроме хозяина и управляющего) — потолок магазина. <c>null</c> — без потолка.
    /// </summary>
    public static decimal? For(StoreInfoDto store, string role)
        => store.DiscountLimits?.FirstOrDefault(d => d.Role == role)?.Limit is { } own ? own
            : store.DiscountLimits is null && role is not ("owner" or "manager") ? store.Sales?.MaxDiscountPercent : null;
}

/// <summary>Роли и их полномочия. Роли постоянны; здесь меняют лишь потолок скидки роли, право
/// переключать цены счёта и право записывать личные деньги хозяина.</summary>
public sealed partial class RolesViewModel(ShellViewModel shell, StoreApi api, Session session) : PageViewModel(shell)
{
    private readonly StoreApi _api = api;
    private readonly Session _session = session;

    public override string Title => "Roles";
    public override string Subtitle =>
        "What each role may do. Roles are fixed; give each person the one that fits under Staff & counters.";

    public ObservableCollection<RoleDto> Roles { get; } = [];

    /// <summary>
    /// Every text and flag derived from the selection is re-announced on change so bound views
    /// redraw. OnSelectedChanged then reloads the edit fields.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiscountText), nameof(CanSetLimit), nameof(ShopLimitText),
        nameof(WholesaleText), nameof(CanSetWholesale), nameof(OwnerCashText), nameof(CanSetOwnerCash))]
    public partial RoleDto? Selected { get; set; }

    private string? _ownerCashError;

    /// <summary>Ошибка последней попытки сохранить право на личные деньги хозяина.</summary>
    public string? OwnerCashError { get => _ownerCashError; set => SetProperty(ref _ownerCashError, value); }

    [ObservableProperty]
    private bool _wholesaleAllowed;

    private string? _wholesaleError;

    /// <summary>Ошибка последней попытки сохранить право переключать цены счёта.</summary>
    public string? WholesaleError { get => _wholesaleError; set => SetProperty(ref _wholesaleError, value); }

    /// <summary>Какого размера скидку хочет хозяин на строку этой роли; пусто — потолок магазина.</summary>
    [ObservableProperty]
    private string _limitText = string.Empty;

    [ObservableProperty]
    private string? _limitError;

    /// <summary>
    /// Loads the selected role's stored values into the edit fields and clears old errors, so an
    /// unsaved edit or error on one role does not carry over to the next. A null role or a missing
    /// record gives blank text and false.
    /// </summary>
    partial void OnSelectedChanged(RoleDto? value)
    {
        // Invariant culture with "0.##" keeps the text parseable and trims zeros: 15.50 becomes
        // "15.5".
        LimitText = value?.Discount?.OwnLimit is { } own ? own.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
        LimitError = null;
        WholesaleAllowed = value?.Wholesale?.Allowed == true;
        WholesaleError = null;
        OwnerCashAllowed = value?.OwnerCash?.Allowed == true;
        OwnerCashError = null;
    }

    /// Может ли вошедший менять полномочия ролей.
    public bool CanManageStaff => _session.Can("staff.manage");

    public string DiscountText => DiscountWords.Of(Selected?.Discount);

    /// <summary>
    /// The owner's row is never editable, and neither is a role without a Discount record.
    /// </summary>
    public bool CanSetLimit => CanManageStaff && Selected is { Key: not "owner" } role && role.Discount is not null;

    /// <summary>
    /// Falls back to SalesSettingsDto.Default when the session's store has no Sales settings. The
    /// manager suffix matches DiscountWords.For, which gives managers no shop ceiling.
    /// </summary>
    public string ShopLimitText => "Blank: the shop's limit (Settings › Sales, "
        + $"{(_session.Store.Sales ?? SalesSettingsDto.Default).MaxDiscountPercent:0.##} %)"
        + (Selected?.Key == "manager" ? " does not apply: managers may change prices, so blank means any discount." : ".");

    [RelayCommand]
    private async Task SaveLimitAsync()
    {
        // The current discount record supplies the Version that the server checks for concurrent
        // edits.
        if (Selected is not { Discount: { } current } role)
            return;

        decimal? limit = null;
        // Blank text sends null, which drops the role's own limit in favour of the shop's. Text
        // that Parse.Decimal cannot read stops the save with an error.
        if (!string.IsNullOrWhiteSpace(LimitText))
            if (Parse.Decimal(LimitText) is { } n)
                limit = n;
            else
            {
                LimitError = "Enter a percentage from 0 to 100, e.g. 15, or leave it blank for the shop's limit.";
                return;
            }

        LimitError = null;

        // saved stays null when the request throws, so the reload and the toast run only after a
        // successful save.
        RoleDiscountLimitDto? saved = null;
        await RunAsync(async () =>
        {
            try
            {
                saved = await _api.SaveRoleDiscountLimitAsync(role.Key, new SaveRoleDiscountLimitRequest(limit, current.Version));
            }
            catch (ApiException e) when (e.Code is "validation.failed" or "concurrency.version_mismatch")
            {
                // Prefers the server's per-field message for maxDiscountPercent over the general
                // one. Other error codes are not caught here and go on to RunAsync.
                LimitError = e.Error.Details.TryGetValue("maxDiscountPercent", out var m) && m is not null
                    ? m.ToString() : e.Message;
            }
        });

        if (saved is not null)
        {
            await LoadAsync();
            // Also refreshes the shell's status, unlike the other two saves.
            await Shell.RefreshStatusAsync();
            Shell.Notify(role.Name + ": " + DiscountWords.Of(saved) + ".", ToastKind.Success,
                "Every till follows with its next store check.");
        }
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // The key is taken before the list is rebuilt. Selection then falls back to the signed-in
        // person's role, then to the first role, or to null if the API returns none.
        var keep = Selected?.Key;
        Roles.Clear();
        foreach (var role in await _api.RolesAsync())
            Roles.Add(role);

        // A reloaded role is a new instance, so this replaces any unsaved edits with the server's
        // values.
        Selected = Roles.FirstOrDefault(r => r.Key == keep)
                   ?? Roles.FirstOrDefault(r => r.Key == _session.Staff.Role)
                   ?? Roles.FirstOrDefault();
    });

    [RelayCommand]
    private void Select(RoleDto? role)
    {
        if (role is not null)
            Selected = role;
    }

    [RelayCommand]
    private Task OpenStaffAsync() => Shell.NavigateAsync("staff");

    [ObservableProperty] private bool _ownerCashAllowed;

    /// <summary>
    /// Empty when the role has no owner-cash record. Otherwise the text reflects whether the role
    /// is allowed and whether the permission can be changed.
    /// </summary>
    public string OwnerCashText => Selected?.OwnerCash is not { Allowed: var allowed, Settable: var settable } ? string.Empty
        : !allowed ? "does not record the owner's own cash; the owner does"
        : !settable ? "records the owner's own cash taken out or put in (always, for the owner)"
        : "may record the owner's own cash taken out or put in";

    public bool CanSetOwnerCash => CanManageStaff && Selected?.OwnerCash?.Settable == true;

    [RelayCommand]
    private async Task SaveOwnerCashAsync()
    {
        // Only changeable records are sent. A fixed one returns quietly without clearing its
        // error.
        if (Selected is not { OwnerCash: { Settable: true } current } role)
            return;

        OwnerCashError = null;
        RoleOwnerCashDto? saved = null;
        await RunAsync(async () =>
        {
            try
            {
                // Sends the checkbox state bound to OwnerCashAllowed, which may differ from the
                // stored value.
                saved = await _api.SaveRoleOwnerCashAsync(role.Key, new SaveRoleOwnerCashRequest(OwnerCashAllowed, current.Version));
            }
            catch (ApiException e) when (e.Code is "validation.failed" or "concurrency.version_mismatch" or "role.owner_cash_fixed")
            {
                OwnerCashError = e.Message;
            }
        });

        if (saved is not null)
        {
            await LoadAsync();
            Shell.Notify(saved.Allowed ? role.Name + "s may record the owner's own cash." : "Only the owner records the owner's own cash.",
                ToastKind.Success, "A manager already signed in gets it at the next sign-in; the store server checks every entry.");
        }
    }

    public string WholesaleText => Selected?.Wholesale is not { Allowed: var allowed, Settable: var settable } ? string.Empty
        : !allowed ? "bills at each bill's starting prices; switching needs a manager's approval"
        : !settable ? "may switch a bill's prices (always, for this role)"
        : "may switch a bill's prices";

    public bool CanSetWholesale => CanManageStaff && Selected?.Wholesale?.Settable == true;

    [RelayCommand]
    private async Task SaveWholesaleAsync()
    {
        // Uses the same guard as the owner-cash save: a fixed price-switching right is never sent.
        if (Selected is not { Wholesale: { Settable: true } current } role)
            return;

        WholesaleError = null;
        RoleWholesaleDto? saved = null;
        await RunAsync(async () =>
        {
            try
            {
                // WholesaleAllowed holds the edited checkbox value. It was reset from the role's
                // record when the role was selected.
                saved = await _api.SaveRoleWholesaleAsync(role.Key, new SaveRoleWholesaleRequest(WholesaleAllowed, current.Version));
            }
            catch (ApiException e) when (e.Code is "validation.failed" or "concurrency.version_mismatch" or "role.wholesale_fixed")
            {
                WholesaleError = e.Message;
            }
        });

        if (saved is not null)
        {
            // Reloading makes the list show the server's new Version, so the next save of this
            // role is not rejected as stale.
            await LoadAsync();
            Shell.Notify(saved.Allowed ? role.Name + "s may switch a bill between retail and wholesale prices." : role.Name + "s bill at each bill's starting prices.",
                ToastKind.Success, "A cashier already signed in gets it at the next sign-in; the store server checks every bill.");
        }
    }
}
