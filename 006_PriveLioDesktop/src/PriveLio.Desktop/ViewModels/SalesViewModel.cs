using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The day's sales register, full width: the bills, the money they made, and the
/// filters to find one. Owners and managers read every till; a cashier reads the
/// bills rung on their own login, for a complaint, a return hunt, a check of what
/// passed through the drawer.
/// </summary>
public sealed partial class SalesViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly ReceiptPrinter _printer;
    private readonly TerminalSettings _settings;
    private bool _ready;

    public SalesViewModel(ShellViewModel shell, StoreApi api, Session session,
        ReceiptPrinter printer, TerminalSettings settings) : base(shell)
    {
        _api = api;
        _session = session;
        _printer = printer;
        _settings = settings;
        Statuses = new ObservableCollection<FilterOption>
        {
            new(null, "All bills"),
            new("on_account", "On khata"),
            new("returned", "With returns"),
            new("voided", "Voided"),
        };
        // A filter this merchant switched off is a trap, not a feature: a till with
        // no FBR account has no bill waiting on FBR.
        if (session.Store.Fiscal.Mode == "pral")
            Statuses.Add(FbrOption);
        var counters = new List<FilterOption> { new(null, "Every counter") };
        counters.AddRange(session.Store.Counters.Select(c => new FilterOption(c.Id.ToString(), $"{c.Name} ({c.Code})")));
        Counters = [.. counters];
        _status = Statuses[0];
        _counter = Counters[0];
        _tier = Tiers[0];
        _cashier = Cashiers[0];
        _preset = Periods.Presets[0];
        var today = Periods.Range(_preset.Value, session.Store.BusinessDate);
        _from = today.From;
        _to = today.To;
        _fromText = Periods.Date(_from);
        _toText = Periods.Date(_to);
        _ready = true;
    }

    /// <summary>The price tiers the register can show, offered only on a shop that runs wholesale prices too.</summary>
    public IReadOnlyList<FilterOption> Tiers { get; } =
    [
        new(null, "Retail and wholesale"),
        new("retail", "Retail prices"),
        new("wholesale", "Wholesale prices"),
    ];

    /// <summary>Filled from the cashiers actually on bills, the way a person actually thinks: by who rang them.</summary>
    public ObservableCollection<FilterOption> Cashiers { get; } = new() { new FilterOption(null, "Every cashier") };

    public ObservableCollection<SaleRow> Rows { get; } = new();

    public override string Title => "Sales";

    public override string Subtitle =>
        (Status.Value == "fbr_pending" ? "Bills not yet with FBR, from any day" : Periods.Text(From, To)) +
        (AllBills ? string.Empty : " · your bills");

    /// <summary>The figures and the controls are the same for everyone who lands here; only whose bills they count is not.</summary>
    public bool AllBills => _session.Can("reports.view");

    public ObservableCollection<FilterOption> Statuses { get; }
    public IReadOnlyList<FilterOption> Counters { get; }

    /// <summary>No filter for a shop with one login on it, the commonest shape of a small shop.</summary>
    public bool ShowCashiers => AllBills && Cashiers.Count > 2;

    public bool ShowCounters => Counters.Count > 2;

    /// <summary>Only a shop that prices a second tier has a name to filter by.</summary>
    public bool ShowTiers => _session.Store.PriceMode != null;

    public IReadOnlyList<FilterOption> Presets => Periods.Presets;
    public bool IsCustom => Preset.Value == "custom";

    /// <summary>A bill that never reached FBR has no business date worth filtering on: it could be from anywhere.</summary>
    public bool ShowDates => Status.Value != "fbr_pending";

    [ObservableProperty]
    private FilterOption _tier;

    partial void OnTierChanged(FilterOption value) => Reload();

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private FilterOption _preset;

    partial void OnPresetChanged(FilterOption value)
    {
        OnPropertyChanged(nameof(IsCustom));
        if (value.Value == "custom") return;
        var (from, to) = Periods.Range(value.Value, _session.Store.BusinessDate);
        From = from;
        To = to;
        FromText = Periods.Date(from);
        ToText = Periods.Date(to);
        Reload();
    }

    [ObservableProperty]
    private FilterOption _status;

    partial void OnStatusChanged(FilterOption value)
    {
        OnPropertyChanged(nameof(ShowDates));
        OnPropertyChanged(nameof(Subtitle));
        Reload();
    }

    [ObservableProperty]
    private FilterOption _counter;

    partial void OnCounterChanged(FilterOption value) => Reload();

    [ObservableProperty]
    private FilterOption _cashier;

    partial void OnCashierChanged(FilterOption value) => Reload();

    [ObservableProperty]
    private DateOnly _from;

    [ObservableProperty]
    private DateOnly _to;

    [ObservableProperty]
    private string _fromText;

    [ObservableProperty]
    private string _toText;

    partial void OnFromChanged(DateOnly value) => OnPropertyChanged(nameof(Subtitle));
    partial void OnToChanged(DateOnly value) => OnPropertyChanged(nameof(Subtitle));

    [ObservableProperty]
    private SalesSummaryDto? _summary;

    partial void OnSummaryChanged(SalesSummaryDto? value)
    {
        foreach (var p in new[] { nameof(NetText), nameof(NetCaption), nameof(BillsText), nameof(BillsCaption),
            nameof(KhataText), nameof(ShowProfit), nameof(FourthLabel), nameof(FourthText), nameof(FourthIcon),
            nameof(FourthTone), nameof(FourthCaption), nameof(EmptyTitle), nameof(EmptyMessage) })
            OnPropertyChanged(p);
    }

    [ObservableProperty]
    private int _page = 1;

    partial void OnPageChanged(int value) => PagingChanged();

    [ObservableProperty]
    private int _total;

    partial void OnTotalChanged(int value) => PagingChanged();

    private void PagingChanged()
    {
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(CanPrevious));
        OnPropertyChanged(nameof(CanNext));
    }

    private const int PageSize = 50;

    public string PageText => Periods.PageText(Page, PageSize, Total);

    public string FooterText => Total == 0 ? "No bills to show" : $"Bills {PageText} · click a bill to open it";

    public bool CanPrevious => Page > 1;
    public bool CanNext => Page * PageSize < Total;

    /// <summary>Net of returns, because that is what the till actually took.</summary>
    public string NetText => Rs(Summary?.NetTotal ?? 0m);

    public string NetCaption =>
        Summary is { Returned: > 0 } s ? $"After {Rs(s.Returned)} returned" : "Tax included, after returns";

    public string BillsText => Summary?.Bills.ToString("#,##0", CultureInfo.InvariantCulture) ?? "0";

    public string BillsCaption => Summary is { Bills: > 0 } s
        ? $"Average {Rs(Math.Round(s.NetTotal / s.Bills, 2, MidpointRounding.AwayFromZero))}"
        : "No bills";

    public string KhataText => Rs(Summary?.OnAccount ?? 0m);

    public bool ShowProfit => Summary?.Profit is not null;

    /// <summary>The fourth figure is gross profit where it is shown, otherwise what was returned.</summary>
    public string FourthLabel => ShowProfit ? "Gross profit" : "Returned";
    public string FourthText => Rs(ShowProfit ? Summary!.Profit!.Value : Summary?.Returned ?? 0m);

    public string FourthIcon => ShowProfit ? "bi-piggy-bank" : "bi-arrow-counterclockwise";
    public string FourthTone => ShowProfit ? "success" : "warning";
    public string FourthCaption => ShowProfit ? "Before tax, after cost" : "Against these bills";

    public string EmptyTitle => Status.Value == "fbr_pending"
        ? (AllBills ? "Every bill is with FBR" : "Your bills are all with FBR")
        : (AllBills ? "No bills in this period" : "No bills of yours in this period");

    public string EmptyMessage => Status.Value == "fbr_pending"
        ? "Bills FBR has not accepted yet appear here, from any day, until FBR has them."
        : AllBills
            ? "Change the period or the filters, or search every day by bill number."
            : "Bills you posted appear here. Owners and managers see every counter's bills.";

    /// <summary>A toggle for the bills FBR has not accepted yet, from any day.</summary>
    public bool NotYetWithFbr
    {
        get => Status.Value == "fbr_pending";
        set => Status = value ? FbrStatus() : Statuses[0];
    }

    private FilterOption FbrStatus()
    {
        if (!Statuses.Contains(FbrOption)) Statuses.Add(FbrOption);
        return FbrOption;
    }

    private static readonly FilterOption FbrOption = new("fbr_pending", "Not yet with FBR");

    public override void Apply(NavLink link)
    {
        var status = link.Arg("status");
        if (status == null) return;

        // Take the status from a navigation link without reloading on the change.
        _ready = false;
        Status = status == "fbr_pending" ? FbrStatus() : Statuses.FirstOrDefault(s => s.Value == status) ?? Statuses[0];
        _ready = true;
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var fbr = Status.Value == "fbr_pending";
        var result = await _api.SalesAsync(
            fbr ? null : From,
            fbr ? null : To,
            Query, Status.Value,
            Cashier.Value is { } cash ? Guid.Parse(cash) : null,
            Counter.Value is { } cnt ? Guid.Parse(cnt) : null,
            null,
            Page, PageSize,
            ShowTiers ? Tier.Value : null);

        Rows.Clear();
        // A one-day period needs no day heading; a span of days or the FBR list does.
        foreach (var sale in result.Items) Rows.Add(new SaleRow(sale, fbr || From != To));
        Total = result.Total;
        Summary = result.Summary;

        // The cashier drop-down grows from the cashiers on the bills loaded.
        foreach (var cashier in result.Cashiers ?? [])
            if (Cashiers.All(c => c.Value != cashier.Id.ToString()))
                Cashiers.Add(new FilterOption(cashier.Id.ToString(), cashier.Name));
        OnPropertyChanged(nameof(ShowCashiers));
    });

    public override Task ShownAgainAsync() => LoadAsync();

    [RelayCommand]
    private void Search()
    {
        if (IsCustom)
        {
            // Typed dates are day-month-year; a date that does not parse, or an end before
            // the start, leaves the period as it was.
            if (Parse.Date(FromText) is not { } from || Parse.Date(ToText) is not { } to || to < from)
            {
                Shell.Notify("Type the dates as day-month-year, for example 01-09-2026, with the end on or after the start.", ToastKind.Warning);
                return;
            }
            From = from;
            To = to;
        }
        Page = 1;
        LoadAsync();
    }

    [RelayCommand]
    private void ShiftPeriod(string direction)
    {
        // Stepping a period back or forward changes the dates, so the select must say
        // Custom rather than claim a span its dates do not cover.
        int shift = (To.DayNumber - From.DayNumber + 1) * int.Parse(direction, CultureInfo.InvariantCulture);
        _ready = false;
        Preset = Periods.Presets.Single(p => p.Value == "custom");
        _ready = true;

        From = From.AddDays(shift);
        To = To.AddDays(shift);
        FromText = Periods.Date(From);
        ToText = Periods.Date(To);
        Reload();
    }

    private void Reload()
    {
        if (!_ready) return;
        Page = 1;
        LoadAsync();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        _ready = false;
        Query = string.Empty;
        Status = Statuses[0];
        Counter = Counters[0];
        Cashier = Cashiers[0];
        Tier = Tiers[0];
        Preset = Periods.Presets[0];
        var today = Periods.Range("today", _session.Store.BusinessDate);
        From = today.From;
        To = today.To;
        FromText = Periods.Date(From);
        ToText = Periods.Date(To);
        _ready = true;
        Reload();
    }

    [RelayCommand]
    private Task PreviousPageAsync()
    {
        if (!CanPrevious) return Task.CompletedTask;
        Page--;
        return LoadAsync();
    }

    [RelayCommand]
    private Task NextPageAsync()
    {
        if (!CanNext) return Task.CompletedTask;
        Page++;
        return LoadAsync();
    }

    [RelayCommand]
    private Task OpenAsync(SaleRow row) =>
        Shell.OpenAsync(new SaleDetailViewModel(Shell, _api, _session, _printer, _settings, row.Id));

    private static string Rs(decimal amount) => $"Rs {Fmt.Money(amount)}";
}
