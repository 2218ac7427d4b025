/*
 * Holds what one signed-in till session knows: the login, the store, the counter in use and this
 * terminal's settings. Receipt settings are derived by laying the terminal's printing overrides
 * over the shop's. Start must run first: until then Login is null, so Can returns false and Staff
 * throws.
 */
using PriveLio.Contracts.V1;
using PriveLio.Desktop.ViewModels;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

public sealed class Session
{
    public const string CostView = "cost.view";

    private TerminalSettings? _terminal;

    public LoginResponse? Login { get; private set; }

    public StoreInfoDto Store { get; set; } = default!;

    public ReceiptSettingsDto ShopReceipt => Store.Receipt ?? ReceiptSettingsDto.Default;

    public ReceiptSettingsDto Receipt => _terminal?.ReceiptFor(ShopReceipt) ?? ShopReceipt;

    public HeldLogo? Logo { get; set; }

    public ReceiptDocument WithLogo(ReceiptDocument doc) => ReceiptLogos.Fill(doc, Logo);

    public DevicePrintSettings? Printing => _terminal?.Printing;

    public StoreInfoDto PrintStore => Store with { Receipt = Receipt };

    /// <summary>
    /// With terminal settings the column count comes from the printer profile; without them it
    /// comes from the layout of Receipt.
    /// </summary>
    public int ReceiptColumns => _terminal?.Profile(ShopReceipt).Columns
                                 ?? ReceiptLayout.Columns(Receipt);

    public StaffDto Staff => Login!.Staff;

    public CounterDto Counter { get; set; } = default!;

    public bool CounterReplaced { get; private set; }

    public bool Can(string permission) => Login?.Staff.Permissions.Contains(permission) == true;

    public bool CanSeeCost => Can(CostView);

    public bool Shows(string area) => PresetAreas.Shows(Store?.Preset, area);

    public bool NewItemsSoldLoose => Store?.Preset?.NewItemsSoldLoose == true;

    public static (CounterDto Counter, bool Replaced) PickCounter(
        Guid? saved,
        IReadOnlyList<CounterDto> counters)
    {
        var match = counters.FirstOrDefault(c => saved is not null && c.Id == saved.Value);

        // A saved id that matches wins. Otherwise the first counter is used, flagged as replaced
        // only if an id was saved. An empty list yields null, which Start turns into an error.
        return match is null ? (counters.FirstOrDefault()!, saved is not null) : (match, false);
    }

    public void Start(LoginResponse login, TerminalSettings settings)
    {
        var (counter, replaced) = PickCounter(settings.CounterId, login.Store.Counters);

        if (counter is null)
        {
            throw new ApiException(0, new ApiError(
                "counter.none_open",
                "The store server has no open counter. On the store PC, open Staff & counters and add or reopen one.",
                new Dictionary<string, object?>(), string.Empty));
        }

        _terminal = settings;
        Login = login;
        Store = login.Store;
        Counter = counter;
        CounterReplaced = replaced;
        // Writes back the counter actually used, so a replaced id is not tried again next time.
        settings.CounterId = Counter.Id;
        settings.LastUsername = login.Staff.Username;
        settings.Save();
    }

    public void End()
    {
        // Only Login is cleared; Store, Counter and the terminal settings keep their values.
        Login = null;
    }
}
