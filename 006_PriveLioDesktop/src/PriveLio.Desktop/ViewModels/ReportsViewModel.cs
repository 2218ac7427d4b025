/*
 * Backs a reports page where the string in Tab picks the report on show. Each tab name fetches one
 * report from StoreApi into its own observable field, which the view binds to and which can be
 * printed or exported. Changing Tab raises change events for every Is flag through a chain of
 * helper methods, then reloads that tab. Loading, file naming and document building all use the
 * same chain of switches: general tabs first, then the further breakdowns, then stock tabs, then
 * retail tabs, with each unmatched tab passed down. The daily report and advances load through
 * LoadAsync and are keyed on Date, while most other tabs use the PeriodFrom to PeriodTo range.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Daily sales, profit and loss, stock, ageing, brands.</summary>
public sealed partial class ReportsViewModel : ExportPageViewModel
{
    private readonly StoreApi api;
    /// <summary>
    /// Drives the daily tab and its PDF; every change reloads the daily report through
    /// OnDateChanged.
    /// </summary>
    [ObservableProperty] private DateOnly date;
    [ObservableProperty] private DailySalesDto? report;
    /// <summary>
    /// Holds one of the tab names used throughout the switches below, such as daily, profit or the
    /// ExpiryTab, MissedTab and HeldTab constants.
    /// </summary>
    [ObservableProperty] private string tab;

    /// <summary>
    /// The range sent with every period report; PeriodAsync sets both ends together.
    /// </summary>
    [ObservableProperty] private DateOnly periodFrom, periodTo;
    [ObservableProperty] private ProfitLossDto? profitLoss;
    [ObservableProperty] private StockValuationDto? valuation;
    [ObservableProperty] private AgingDto? aging;
    [ObservableProperty] private bool agingSuppliers;
    [ObservableProperty] private BrandPerformanceDto? brands;
    [ObservableProperty] private AdvancesReportDto? advances;
    // The further breakdowns: sales by title, tender, day, purchases by supplier.
    [ObservableProperty] private SalesByTitleDto? salesByTitle;
    [ObservableProperty] private SalesByTenderDto? salesByTender;
    /// <summary>
    /// DayBars and ChartTop are computed from this field, so the generated setter also announces
    /// them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DayBars), nameof(ChartTop))]
    private SalesByDayDto? salesByDay;
    [ObservableProperty] private PurchasesBySupplierDto? purchasesBySupplier;

    /// <summary>
    /// Writes the backing fields rather than the generated properties, so no change hook runs and
    /// no report starts loading while the object is built. The period opens on the first day of the
    /// business date's month and ends on the business date itself.
    /// </summary>
    public ReportsViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell, session)
    {
        this.api = api;
        this.date = session.Store.BusinessDate;
        this.tab = "daily";
        this.periodFrom = new DateOnly(session.Store.BusinessDate.Year, session.Store.BusinessDate.Month, 1);
        this.periodTo = session.Store.BusinessDate;
        this.expiryDays = 30;
        this.slowDays = 90;
        this.cashierBy = "cashier";
    }

    public override string Title => "Reports";

    /// <summary>
    /// Daily shows the chosen date, period tabs show the range, and every other tab, such as stock,
    /// aging, low, slow or expiry, reads As of now.
    /// </summary>
    public override string Subtitle => this.Tab switch
    {
        "daily" => $"Daily sales · {this.Date:dddd d MMMM yyyy}",
        _ => this.IsPeriod
            ? $"{this.PeriodFrom:d MMM yyyy} to {this.PeriodTo:d MMM yyyy}"
            : "As of now",
    };

    /// <summary>
    /// Each Is flag backs one radio button. Setting it to true switches Tab, while false is
    /// ignored, so a button being cleared as another is checked leaves Tab alone.
    /// </summary>
    public bool IsDaily { get => this.Tab == "daily"; set { if (value) this.Tab = "daily"; } }
    public bool IsProfit { get => this.Tab == "profit"; set { if (value) this.Tab = "profit"; } }
    public bool IsStock { get => this.Tab == "stock"; set { if (value) this.Tab = "stock"; } }
    public bool IsAging { get => this.Tab == "aging"; set { if (value) this.Tab = "aging"; } }
    public bool IsBrands { get => this.Tab == "brands"; set { if (value) this.Tab = "brands"; } }
    /// <summary>
    /// True for tabs whose report takes the PeriodFrom to PeriodTo range; StockPeriodTabs adds the
    /// stock tabs that also take one.
    /// </summary>
    public bool IsPeriod => this.Tab is "profit" or "brands" or "titles" or MissedTab
        or "tenders" or "days" or "suppliers" or HeldTab
        || StockPeriodTabs.Contains(this.Tab);

    /// <summary>Which side the ageing tab is showing.</summary>
    public bool AgingCustomers { get => !this.AgingSuppliers; set => this.AgingSuppliers = !value; }

    public string PeriodText => $"{this.PeriodFrom:dd-MM-yyyy} to {this.PeriodTo:dd-MM-yyyy}";

    /// <summary>
    /// Sets the period from a named choice. last-month runs from the first to the last day of the
    /// previous month. year starts on 1 July, of the previous calendar year when the business date
    /// falls in January to June and of the same year otherwise, and ends on the business date.
    /// Anything else gives the current month to date.
    /// </summary>
    [RelayCommand]
    private Task PeriodAsync(string which)
    {
        var today = this.Session.Store.BusinessDate;
        var month = new DateOnly(today.Year, today.Month, 1);
        (this.PeriodFrom, this.PeriodTo) = which switch
        {
            "last-month" => (month.AddMonths(-1), month.AddDays(-1)),
            "year" => (new DateOnly(today.Month < 7 ? today.Year - 1 : today.Year, 7, 1), today),
            _ => (month, today),
        };
        // Both texts are computed from the period, so they are announced only after both ends are
        // set, and then the current tab reloads for the new range.
        this.OnPropertyChanged(nameof(this.PeriodText));
        this.OnPropertyChanged(nameof(this.Subtitle));
        return this.LoadTabAsync();
    }

    /// <summary>
    /// Fetches the report for the current tab only. A tab not matched here passes to
    /// LoadMoreTabAsync, then LoadStockTabAsync, then LoadRetailTabAsync. The daily tab matches
    /// none of them, since it loads through LoadAsync.
    /// </summary>
    private Task LoadTabAsync() => this.RunAsync(async () =>
    {
        switch (this.Tab)
        {
            // Without cost rights this guard fails and stock falls through the whole chain, where
            // no later case matches it, so nothing loads.
            case "stock" when this.CanSeeCost:
                this.Valuation = await this.api.StockValuationAsync();
                break;
            // Stops the slow tab here when cost cannot be seen, so it never reaches the slow case
            // in LoadStockTabAsync.
            case "slow" when !this.CanSeeCost:
                break;
            case "profit":
                this.ProfitLoss = await this.api.ProfitLossAsync(this.PeriodFrom, this.PeriodTo);
                break;
            case "aging":
                this.Aging = await this.api.AgingAsync(this.AgingSuppliers);
                break;
            case "brands":
                this.Brands = await this.api.BrandPerformanceAsync(this.PeriodFrom, this.PeriodTo);
                break;
            default:
                await this.LoadMoreTabAsync();
                break;
        }
    });

    /// <summary>
    /// Loads the daily report and then the advances for Date, one after the other.
    /// </summary>
    public override Task LoadAsync() => this.RunAsync(async () =>
    {
        this.Report = await this.api.DailySalesAsync(this.Date);
        this.Advances = await this.api.AdvancesAsync(this.Date);
    });

    /// <summary>
    /// The parameter is a signed day count such as -1 or 1; int.Parse throws on anything that is
    /// not a whole number. The new Date reloads the daily report through OnDateChanged.
    /// </summary>
    [RelayCommand]
    private void ShiftDay(string days) => this.Date = this.Date.AddDays(int.Parse(days));

    [RelayCommand]
    private async Task SavePdfAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"daily-sales-{this.Date:yyyy-MM-dd}.pdf",
            Filter = "PDF document|*.pdf",
        };
        // A cancelled dialog returns before anything is fetched or written.
        if (dialog.ShowDialog() != true) return;
        await this.RunAsync(async () =>
        {
            var bytes = await this.api.DailySalesPdfAsync(this.Date);
            await System.IO.File.WriteAllBytesAsync(dialog.FileName, bytes);
            // UseShellExecute opens the saved file in the program the system associates with PDF
            // files instead of trying to run it as a program.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(dialog.FileName)
                {
                    UseShellExecute = true,
                });
        });
    }

    public bool IsTitles { get => this.Tab == "titles"; set { if (value) this.Tab = "titles"; } }
    public bool IsTenders { get => this.Tab == "tenders"; set { if (value) this.Tab = "tenders"; } }
    public bool IsDays { get => this.Tab == "days"; set { if (value) this.Tab = "days"; } }
    public bool IsSuppliers { get => this.Tab == "suppliers"; set { if (value) this.Tab = "suppliers"; } }

    /// <summary>
    /// Announces this group's tab flags and then, through StockTabsChanged and RetailTabsChanged,
    /// all the rest, so one call from OnTabChanged covers every Is flag.
    /// </summary>
    private void MoreTabsChanged()
    {
        this.OnPropertyChanged(nameof(this.IsTitles));
        this.OnPropertyChanged(nameof(this.IsTenders));
        this.OnPropertyChanged(nameof(this.IsDays));
        this.OnPropertyChanged(nameof(this.IsSuppliers));
        this.StockTabsChanged();
    }

    /// <summary>
    /// Sales of each day in the period, earliest on the left, so a week reads
    /// across the way it is spoken. The height is against the busiest day.
    /// </summary>
    public IReadOnlyList<ChartBar> DayBars
        => this.SalesByDay is { } d ? Bars(d.Rows) : [];

    /// <summary>The busiest day's net sales, printed above the tallest bar.</summary>
    public string ChartTop => this.SalesByDay is { Rows.Count: > 0 } d
        ? "Rs " + Printing.Fmt.Money(Math.Max(0m, d.Rows.Max(r => r.NetAfterReturns)))
        : string.Empty;

    /// <summary>
    /// Pixel height of the tallest bar; every other bar is scaled against it.
    /// </summary>
    public const double ChartHeight = 180;

    /// <summary>
    /// Bars in day order, left to right. With more than a month of days the
    /// labels thin out to one a week, and the month is written as well.
    /// </summary>
    public static IReadOnlyList<ChartBar> Bars(IReadOnlyList<DaySalesRowDto> rows)
    {
        // The busiest day's net sales, or zero for an empty list so that Max is never taken over
        // nothing.
        var top = rows.Count == 0 ? 0m : rows.Max(r => r.NetAfterReturns);
        // With more than 31 rows only every seventh bar keeps its label, counted from the first
        // row: indices 0, 7, 14 and so on.
        var every = rows.Count <= 31 ? 1 : 7;
        // Height is the day's share of the busiest day times ChartHeight, with a floor of 2 so a
        // small day still shows. With a top of 50,000, a day of 10,000 is 36 high, and a day of
        // 100 would be 0.36, raised to 2. A day whose net after returns is zero or negative gets
        // no bar.
        return rows.Select((r, i) => new ChartBar(
            r.Date.ToString(rows.Count <= 31 ? "dd" : "dd MMM",
                System.Globalization.CultureInfo.InvariantCulture),
            r.NetAfterReturns,
            top > 0 && r.NetAfterReturns > 0
                ? Math.Max(2, (double)(r.NetAfterReturns / top) * ChartHeight)
                : 0,
            $"{r.Date:ddd d MMM yyyy}: Rs {Printing.Fmt.Money(r.NetAfterReturns)} net · {r.Bills} bills · {r.Returns} returns",
            i % every == 0)).ToList();
    }

    /// <summary>
    /// Second link of the load chain; tabs it does not match go on to LoadStockTabAsync.
    /// </summary>
    private async Task LoadMoreTabAsync()
    {
        switch (this.Tab)
        {
            case "titles":
                this.SalesByTitle = await this.api.SalesByTitleAsync(this.PeriodFrom, this.PeriodTo, 100);
                break;
            case "tenders":
                this.SalesByTender = await this.api.SalesByTenderAsync(this.PeriodFrom, this.PeriodTo);
                break;
            case "days":
                this.SalesByDay = await this.api.SalesByDayAsync(this.PeriodFrom, this.PeriodTo);
                break;
            case "suppliers":
                this.PurchasesBySupplier = await this.api.PurchasesBySupplierAsync(this.PeriodFrom, this.PeriodTo);
                break;
            default:
                await this.LoadStockTabAsync();
                break;
        }
    }

    /// <summary>
    /// Names the exported file after the tab. Reports of current state carry the business date and
    /// period reports carry PeriodText. Stock and retail tabs take their names from StockFileStem
    /// and then RetailFileStem, and Report is used only when both give null.
    /// </summary>
    protected override string FileStem => this.Tab switch
    {
        "daily" => $"Daily sales {this.Date:yyyy-MM-dd}",
        "profit" => "Profit and loss " + this.PeriodText,
        "stock" => $"Stock value {this.Session.Store.BusinessDate:yyyy-MM-dd}",
        "aging" => $"Ageing {(this.AgingSuppliers ? "suppliers" : "customers")} {this.Session.Store.BusinessDate:yyyy-MM-dd}",
        "brands" => "Brands " + this.PeriodText,
        "titles" => "Best sellers " + this.PeriodText,
        "tenders" => "Sales by tender " + this.PeriodText,
        "days" => "Sales by day " + this.PeriodText,
        "suppliers" => "Purchases by supplier " + this.PeriodText,
        _ => this.StockFileStem ?? "Report",
    };

    /// <summary>
    /// True for every tab listed in UrduTabs.
    /// </summary>
    protected override bool HasUrduReport => UrduTabs.Contains(this.Tab);

    /// <summary>
    /// Builds the document from data already loaded, without fetching anything. A tab whose field
    /// is still null falls to StockReport and then RetailReport, and when neither matches, the
    /// task's result is null.
    /// </summary>
    protected override Task<Printing.ReportDocument> ReportAsync() => Task.FromResult(
        (this.Tab switch
        {
            "daily" when this.Report is { } r => ReportDocs.Daily(r, this.Advances, this.ReportWords),
            "profit" when this.ProfitLoss is { } r => ReportDocs.ProfitLoss(r, this.ReportWords),
            "stock" when this.Valuation is { } r => ReportDocs.StockValue(r, this.ReportWords),
            "aging" when this.Aging is { } r => ReportDocs.Aging(r, this.ReportWords),
            "brands" when this.Brands is { } r => ReportDocs.Brands(r, this.ReportWords),
            "titles" when this.SalesByTitle is { } r => ReportDocs.SalesByTitle(r, this.ReportWords, this.ForSpreadsheet),
            "tenders" when this.SalesByTender is { } r => ReportDocs.SalesByTender(r, this.ReportWords),
            "days" when this.SalesByDay is { } r => ReportDocs.SalesByDay(r, this.ReportWords),
            "suppliers" when this.PurchasesBySupplier is { } r => ReportDocs.PurchasesBySupplier(r, this.ReportWords),
            _ => this.StockReport(),
        })!);

    /// <summary>Held and discarded bills, over the period above, like the rest.</summary>
    public bool IsHeldDiscarded { get => this.Tab == HeldTab; set { if (value) this.Tab = HeldTab; } }

    /// <summary>
    /// Needs the reports.view permission and a store whose HeldBills is set; without either, the
    /// held tab loads nothing.
    /// </summary>
    public bool CanSeeHeldDiscarded =>
        this.Session.Can("reports.view") && this.Session.Store.HeldBills is not null;

    /// <summary>
    /// HeldRows, HeldValueText and HeldAutomatic are all computed from this field, so setting it
    /// announces each of them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HeldRows), nameof(HeldValueText), nameof(HeldAutomatic))]
    private DiscardedHeldBillsDto? discardedHeld;

    public IReadOnlyList<DiscardedHeldRow> HeldRows =>
        this.DiscardedHeld?.Items.Select(i => new DiscardedHeldRow(i)).ToList()
        ?? [];

    public string HeldValueText => "Rs " + Printing.Fmt.Money(this.DiscardedHeld?.Value ?? 0);

    /// <summary>
    /// Counts only items whose DiscardHow is exactly automatic; zero when nothing is loaded.
    /// </summary>
    public int HeldAutomatic => this.DiscardedHeld?.Items.Count(i => i.DiscardHow == "automatic") ?? 0;

    /// <summary>Stock about to expire or already in the shelves and out of date.</summary>
    public bool IsExpiry { get => this.Tab == ExpiryTab; set { if (value) this.Tab = ExpiryTab; } }

    public bool IsMissed { get => this.Tab == MissedTab; set { if (value) this.Tab = MissedTab; } }

    public bool CanSeeExpiry => this.Session.Can("stock.view");

    /// <summary>
    /// Either permission on its own is enough.
    /// </summary>
    public bool CanSeeMissed => this.Session.Can("reports.view") || this.Session.Can("purchase.post");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ExpiryRows), nameof(ExpiryUnknownText))]
    private NearExpiryDto? nearExpiry;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(MissedRows), nameof(MissedTimes))]
    private MissedSalesDto? missedSales;

    /// <summary>
    /// Window for the expiry tab; SetExpiryDays keeps it to one of ExpiryDayChoices.
    /// </summary>
    [ObservableProperty] private int expiryDays;

    public IReadOnlyList<NearExpiryRow> ExpiryRows =>
        this.NearExpiry?.Rows.Select(r => new NearExpiryRow(r)).ToList() ?? [];

    public IReadOnlyList<MissedSaleRow> MissedRows =>
        this.MissedSales?.Rows.Select(r => new MissedSaleRow(r)).ToList() ?? [];

    public string ExpiryDaysText => $"Expiring within {this.ExpiryDays} days, or already expired";

    /// <summary>Stock held in lots that have no expiry date.</summary>
    public string ExpiryUnknownText => this.NearExpiry is { Unknown.Count: > 0 } d
        ? "In a lot with no date (stock from before dates were kept, or received without one): "
          + string.Join(", ", d.Unknown.Select(u =>
              $"{u.Title}{(u.Variant is { Length: > 0 } v ? $" ({v})" : "")} {Printing.Fmt.Qty(u.Qty)} {u.BaseUnitCode}"))
          + ". Count those packs by lot to give them their dates."
        : string.Empty;

    public int MissedTimes => this.MissedSales?.Total ?? 0;

    /// <summary>
    /// Last link of the flag notifications, covering the expiry, missed and held tabs.
    /// </summary>
    private void RetailTabsChanged()
    {
        this.OnPropertyChanged(nameof(this.IsExpiry));
        this.OnPropertyChanged(nameof(this.IsMissed));
        this.OnPropertyChanged(nameof(this.IsHeldDiscarded));
    }

    /// <summary>
    /// Any value that does not parse or is not one of ExpiryDayChoices resets the window to 30, so
    /// 45 gives 30. Setting the same value again raises no change and starts no reload.
    /// </summary>
    [RelayCommand]
    private void SetExpiryDays(string days) =>
        this.ExpiryDays = int.TryParse(days, out var d) && ExpiryDayChoices.Contains(d) ? d : 30;

    /// <summary>
    /// Last link of the load chain. A tab matched nowhere, or one whose permission check fails,
    /// leaves every field as it was.
    /// </summary>
    private async Task LoadRetailTabAsync()
    {
        switch (this.Tab)
        {
            case ExpiryTab when this.CanSeeExpiry:
                this.NearExpiry = await this.api.NearExpiryAsync(this.ExpiryDays);
                break;
            case MissedTab when this.CanSeeMissed:
                this.MissedSales = await this.api.MissedSalesAsync(this.PeriodFrom, this.PeriodTo);
                break;
            case HeldTab when this.CanSeeHeldDiscarded:
                this.DiscardedHeld = await this.api.DiscardedHeldBillsAsync(this.PeriodFrom, this.PeriodTo);
                break;
        }
    }

    /// <summary>
    /// Null for tabs outside this group, which lets FileStem fall back to Report.
    /// </summary>
    private string? RetailFileStem => this.Tab switch
    {
        ExpiryTab => $"Near expiry {this.ExpiryDays} days {this.Session.Store.BusinessDate:yyyy-MM-dd}",
        MissedTab => "Missed sales " + this.PeriodText,
        HeldTab => "Discarded held bills " + this.PeriodText,
        _ => null,
    };

    /// <summary>
    /// Null when the tab is not in this group or its data has not been loaded yet.
    /// </summary>
    private Printing.ReportDocument? RetailReport() => this.Tab switch
    {
        ExpiryTab when this.NearExpiry is { } r =>
            StockReportDocs.NearExpiry(r, this.ReportWords),
        MissedTab when this.MissedSales is { } r =>
            StockReportDocs.MissedSales(r, this.ReportWords),
        HeldTab when this.DiscardedHeld is { } r =>
            StockReportDocs.DiscardedHeldBills(r, this.ReportWords),
        _ => null,
    };

    /// <summary>The stock tabs.</summary>
    public bool IsLow { get => this.Tab == "low"; set { if (value) this.Tab = "low"; } }
    public bool IsSlow { get => this.Tab == "slow"; set { if (value) this.Tab = "slow"; } }
    public bool IsInOut { get => this.Tab == "inout"; set { if (value) this.Tab = "inout"; } }
    public bool IsTitlePurchases { get => this.Tab == "title-purchases"; set { if (value) this.Tab = "title-purchases"; } }
    public bool IsCashiers { get => this.Tab == "cashiers"; set { if (value) this.Tab = "cashiers"; } }
    public bool IsDiscounts { get => this.Tab == "discounts"; set { if (value) this.Tab = "discounts"; } }
    /// <summary>
    /// Pick whether the cashiers report groups sales by cashier or by counter; CashierBy is passed
    /// to SalesByCashierAsync as the grouping.
    /// </summary>
    public bool ByCashier { get => this.CashierBy == "cashier"; set { if (value) this.CashierBy = "cashier"; } }
    public bool ByCounter { get => this.CashierBy == "counter"; set { if (value) this.CashierBy = "counter"; } }

    [ObservableProperty] private LowStockDto? lowStock;
    [ObservableProperty] private SlowMovingDto? slowMoving;
    [ObservableProperty] private StockInOutDto? stockInOut;
    [ObservableProperty] private PurchasesByTitleDto? purchasesByTitle;
    [ObservableProperty] private SalesByCashierDto? salesByCashier;

    /// <summary>
    /// The discounts tab asks for at most 1,000 lines, so Rows can be shorter than Total; with
    /// 1,000 rows of 2,350 the note reads The newest 1,000 of 2,350 lines.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriceChangeRows), nameof(PriceChangesNote))]
    private PriceChangesDto? priceChanges;

    [ObservableProperty] private int slowDays;
    [ObservableProperty] private string cashierBy;

    public IReadOnlyList<PriceChangeRow> PriceChangeRows =>
        this.PriceChanges?.Rows.Select(r => new PriceChangeRow(r)).ToList() ?? [];

    /// <summary>What the totals cover when the table is cut off at 1,000 lines.</summary>
    public string PriceChangesNote => this.PriceChanges is { } p && p.Rows.Count < p.Total
        ? $"The newest {p.Rows.Count:#,##0} of {p.Total:#,##0} lines; the totals cover all of them."
        : string.Empty;
    public string SlowText => $"Not sold for {this.SlowDays} days or more";

    public bool CanSeeCost => this.Session.CanSeeCost;
    /// <summary>
    /// One more column for the low-stock grid when cost can be seen, 3 against 2.
    /// </summary>
    public int LowStockColumns => this.CanSeeCost ? 3 : 2;

    /// <summary>
    /// Announces the stock tab flags, then hands on to RetailTabsChanged.
    /// </summary>
    private void StockTabsChanged()
    {
        foreach (var t in new[] { nameof(this.IsLow), nameof(this.IsSlow), nameof(this.IsInOut),
            nameof(this.IsTitlePurchases), nameof(this.IsCashiers), nameof(this.IsDiscounts) })
            this.OnPropertyChanged(t);
        this.RetailTabsChanged();
    }

    /// <summary>
    /// Any positive whole number is kept; zero, negatives and text that does not parse all give 90.
    /// </summary>
    [RelayCommand]
    private void SetSlowDays(string days) =>
        this.SlowDays = int.TryParse(days, out var d) && d > 0 ? d : 90;

    /// <summary>
    /// Third link of the load chain; tabs it does not match go on to LoadRetailTabAsync.
    /// </summary>
    private async Task LoadStockTabAsync()
    {
        switch (this.Tab)
        {
            case "low":
                this.LowStock = await this.api.LowStockAsync();
                break;
            case "slow":
                this.SlowMoving = await this.api.SlowMovingAsync(this.SlowDays);
                break;
            case "inout":
                this.StockInOut = await this.api.StockInOutAsync(this.PeriodFrom, this.PeriodTo);
                break;
            case "title-purchases":
                this.PurchasesByTitle = await this.api.PurchasesByTitleAsync(this.PeriodFrom, this.PeriodTo);
                break;
            case "cashiers":
                this.SalesByCashier = await this.api.SalesByCashierAsync(this.PeriodFrom, this.PeriodTo, this.CashierBy);
                break;
            case "discounts":
                // The 1,000 passed here is the line cap that PriceChangesNote explains.
                this.PriceChanges = await this.api.PriceChangesAsync(this.PeriodFrom, this.PeriodTo, 1000);
                break;
            default:
                await this.LoadRetailTabAsync();
                break;
        }
    }

    /// <summary>
    /// Opens the product page for a row from any report that carries a product. A missed sale with
    /// no product, or any other kind of row, maps to Guid.Empty and nothing opens.
    /// </summary>
    [RelayCommand]
    private Task OpenTitleAsync(object? row)
    {
        var id = row switch
        {
            LowStockRowDto r => r.ProductId,
            SlowMovingRowDto r => r.ProductId,
            StockInOutRowDto r => r.ProductId,
            TitlePurchasesRowDto r => r.ProductId,
            NearExpiryRow r => r.ProductId,
            MissedSaleRow { ProductId: { } p } => p,
            _ => Guid.Empty,
        };
        return id == Guid.Empty
            ? Task.CompletedTask
            : this.Shell.OpenAsync(ProductPageViewModel.For(this.Shell, id, "reports"));
    }

    /// <summary>
    /// ActivatorUtilities builds the sale page from the shell's service provider, supplying the
    /// shell and the sale id as the extra constructor arguments.
    /// </summary>
    [RelayCommand]
    private Task OpenBillAsync(PriceChangeRow? row) => row is null
        ? Task.CompletedTask
        : this.Shell.OpenAsync(ActivatorUtilities.CreateInstance<SaleDetailViewModel>(
            this.Shell.Services, this.Shell, row.R.SaleId));

    /// <summary>
    /// Third link of the file-name chain; non-stock tabs go on to RetailFileStem.
    /// </summary>
    private string? StockFileStem => this.Tab switch
    {
        "low" => $"Low stock {this.Session.Store.BusinessDate:yyyy-MM-dd}",
        "slow" => $"Slow-moving stock {this.SlowDays} days {this.Session.Store.BusinessDate:yyyy-MM-dd}",
        "inout" => "Stock in and out " + this.PeriodText,
        "title-purchases" => "Purchases by item " + this.PeriodText,
        "cashiers" => "Sales by " + this.CashierBy + " " + this.PeriodText,
        "discounts" => "Discounts and price changes " + this.PeriodText,
        _ => this.RetailFileStem,
    };

    /// <summary>
    /// Null-returning link between ReportAsync and RetailReport; a stock tab with no data yet also
    /// falls through.
    /// </summary>
    private Printing.ReportDocument? StockReport() => this.Tab switch
    {
        "low" when this.LowStock is { } r => StockReportDocs.LowStock(r, this.CanSeeCost, this.ReportWords),
        "slow" when this.SlowMoving is { } r => StockReportDocs.SlowMoving(r, this.ReportWords),
        "inout" when this.StockInOut is { } r => StockReportDocs.StockInOut(r, this.ReportWords),
        "title-purchases" when this.PurchasesByTitle is { } r => StockReportDocs.PurchasesByTitle(r, this.ReportWords),
        "cashiers" when this.SalesByCashier is { } r => StockReportDocs.SalesByCashier(r, this.ReportWords),
        "discounts" when this.PriceChanges is { } r => StockReportDocs.PriceChanges(r, this.ReportWords),
        _ => this.RetailReport()
    };

    /// <summary>
    /// Runs only when Date actually changes; the load is started without being awaited.
    /// </summary>
    partial void OnDateChanged(DateOnly value)
    {
        this.OnPropertyChanged(nameof(this.Subtitle));
        _ = this.LoadAsync();
    }

    /// <summary>
    /// Every computed flag depends on Tab, so this group and, through MoreTabsChanged, all the
    /// others are announced before the new tab starts loading.
    /// </summary>
    partial void OnTabChanged(string value)
    {
        foreach (var t in new[] { nameof(this.IsDaily), nameof(this.IsProfit), nameof(this.IsStock),
            nameof(this.IsAging), nameof(this.IsBrands), nameof(this.IsPeriod), nameof(this.Subtitle) })
            this.OnPropertyChanged(t);
        this.ReportLanguageChanged();
        this.MoreTabsChanged();
        _ = this.LoadTabAsync();
    }

    /// <summary>
    /// Reloads whatever tab is current, which is the ageing tab when its radio buttons are used.
    /// </summary>
    partial void OnAgingSuppliersChanged(bool value)
    {
        this.OnPropertyChanged(nameof(this.AgingCustomers));
        _ = this.LoadTabAsync();
    }

    /// <summary>
    /// Outside the expiry tab the new window is only kept and is used the next time that tab loads.
    /// </summary>
    partial void OnExpiryDaysChanged(int value)
    {
        this.OnPropertyChanged(nameof(this.ExpiryDaysText));
        if (this.Tab == ExpiryTab) _ = this.LoadTabAsync();
    }

    /// <summary>
    /// As with the expiry window, the new day count reloads only when the slow tab is showing.
    /// </summary>
    partial void OnSlowDaysChanged(int value)
    {
        this.OnPropertyChanged(nameof(this.SlowText));
        if (this.Tab == "slow") _ = this.LoadTabAsync();
    }

    /// <summary>
    /// Both grouping flags are announced, and the report reloads only when the cashiers tab is
    /// showing.
    /// </summary>
    partial void OnCashierByChanged(string value)
    {
        this.OnPropertyChanged(nameof(this.ByCashier));
        this.OnPropertyChanged(nameof(this.ByCounter));
        if (this.Tab == "cashiers") _ = this.LoadTabAsync();
    }

    /// <summary>
    /// Tabs for which HasUrduReport is true.
    /// </summary>
    public static readonly IReadOnlySet<string> UrduTabs = new HashSet<string>
    {
        "daily", "profit", "stock", "aging", "titles", "tenders", "days", "brands", "suppliers",
        "low", "slow", "inout", "title-purchases", "cashiers", "discounts",
        "expiry", "missed", "held-discarded",
    };

    /// <summary>
    /// The only windows SetExpiryDays accepts.
    /// </summary>
    public static readonly IReadOnlyList<int> ExpiryDayChoices = [7, 30, 60, 90];

    public static readonly IReadOnlyList<string> StockTabs = ["low", "slow", "inout", "title-purchases", "cashiers", "discounts"];
    /// <summary>
    /// Stock tabs that take a period; IsPeriod checks this list, so low and slow show As of now.
    /// </summary>
    public static readonly IReadOnlyList<string> StockPeriodTabs = ["inout", "title-purchases", "cashiers", "discounts"];

    /// <summary>
    /// Tab names shared by the flags, the switches and UrduTabs.
    /// </summary>
    public const string ExpiryTab = "expiry";
    public const string MissedTab = "missed";
    public const string HeldTab = "held-discarded";
}
