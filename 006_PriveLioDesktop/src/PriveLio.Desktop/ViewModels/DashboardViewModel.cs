using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The owner's first screen, and the one that opens the app. It has to do two
/// things on one page: tell the owner whether the shop made money, and put a
/// to-do list in front of the staff so nobody is guessing what happens next.
///
/// Everything here is <b>read-only</b>. Nothing on this page writes back — every
/// tile and row that has somewhere to go goes through <see cref="OpenCommand"/>,
/// which hands the link to the shell's navigator.
///
/// <para>The whole page is <b>one request</b>:
/// <see cref="StoreApi.DashboardAsync"/>.</para>
/// </summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly TerminalSettings _settings;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSales), nameof(ShowNoSales), nameof(CanSeeProfit),
        nameof(SalesToday), nameof(SalesCaption), nameof(BillsToday), nameof(BillsCaption),
        nameof(ThirdLabel), nameof(ThirdValue), nameof(ThirdIcon), nameof(ThirdTone), nameof(ThirdCaption),
        nameof(MonthValue), nameof(MonthCaption), nameof(ChartSubtitle), nameof(ChartLabels),
        nameof(ChartSeries), nameof(Tenders), nameof(TopItems), nameof(Attention),
        nameof(ShowMoney), nameof(MoneyRows), nameof(Checklist), nameof(ShowChecklist),
        nameof(ChecklistDone), nameof(ChecklistCount), nameof(ChecklistProgress),
        nameof(ShowActivity), nameof(Activity))]
    private DashboardDto? _data;

    public DashboardViewModel(ShellViewModel shell, StoreApi api, Session session, TerminalSettings settings)
        : base(shell)
    {
        _api = api;
        _session = session;
        _settings = settings;
    }

    public override string Title => "Dashboard";

    /// <summary>
    /// Who the figures below are for. A dashboard that does not say which branch
    /// it is talking about is a dashboard that will, one day, be read against the
    /// wrong branch — and on a tenant with two of them that is not a cosmetic
    /// problem, it is a wrong number.
    /// </summary>
    public override string Subtitle
    {
        get
        {
            var store = _session.Store;
            return $"{store.BranchName} ({store.BranchCode}) at a glance";
        }
    }

    // ---- Permission -------------------------------------------------------

    /// <summary>Yes, unless the server left the sales figures out.</summary>
    public bool ShowSales => Data?.CanSeeSales ?? false;
    public bool ShowNoSales => Data is { CanSeeSales: false };
    /// <summary>
    /// What the third tile is. Not "the manager" — gated on profit.
    /// <see cref="ThirdLabel"/> and <see cref="ThirdValue"/> branch on this, so
    /// a non-profit user never sees the word Profit or a profit figure.
    /// </summary>
    public bool CanSeeProfit => Data?.CanSeeProfit ?? false;

    // ---- The four cards ---------------------------------------------------

    public string SalesToday => Rs(Data?.Today?.NetSales ?? 0);

    /// <summary>Yesterday beside it, with the direction — the whole of a morning read, in one line.</summary>
    public string SalesCaption
    {
        get
        {
            if (Data?.Today is not { } today || Data?.Yesterday is not { } yesterday) return string.Empty;
            var delta = Trend(today.NetSales, yesterday.NetSales);
            return "Yesterday " + Rs(yesterday.NetSales)
                + (delta is null ? string.Empty : " · " + delta);
        }
    }

    public string BillsToday => (Data?.Today?.Bills ?? 0).ToString("#,##0", Invariant);
    public string BillsCaption => Data?.Today?.AverageBill is { } avg
        ? "Average bill " + Rs(avg)
        : "No bills yet today";

    /// <summary>
    /// Profit to someone allowed to see it ("piggy-bank"), returns to everyone
    /// else ("arrow-counterclockwise") — so the person who can't see Profit still
    /// sees the tile, and sees the number he needs at the counter.
    /// <see cref="ThirdCaption"/> branches the same way.
    /// </summary>
    public string ThirdLabel => CanSeeProfit ? "Profit today" : "Returns today";
    public string ThirdValue => Rs(CanSeeProfit ? Data?.Today?.Profit ?? 0 : Data?.Today?.Returns ?? 0);
    public string ThirdIcon => CanSeeProfit ? "bi-piggy-bank" : "bi-arrow-counterclockwise";
    public string ThirdTone => CanSeeProfit ? "success" : "warning";

    /// <summary>Returns beside the profit figure — the chart below says the rest.</summary>
    public string ThirdCaption => CanSeeProfit
        ? "Returns " + Rs(Data?.Today?.Returns ?? 0) + " · before tax"
        : "Taken back today, before tax";

    public string MonthValue => Rs(Data?.Month?.NetSales ?? 0);
    public string MonthCaption => Data?.Month is not { } month ? string.Empty
        : month.Profit is { } profit ? $"Profit {Rs(profit)} · {month.Bills:#,##0} bills"
        : $"{month.Bills:#,##0} bills since {month.From.ToString("d MMM", Invariant)}";

    // ---- The chart --------------------------------------------------------

    public string ChartSubtitle =>
        "Net sales" + (CanSeeProfit ? " and profit" : string.Empty) + " per day, after returns";

    public IReadOnlyList<string>? ChartLabels => Data?.Series?
        .Select(p => p.Date.ToString("d MMM", Invariant)).ToList();

    public IReadOnlyList<ChartSeries>? ChartSeries => Data?.Series is { } series
        ? new List<ChartSeries>
        {
            new("Net sales", series.Select(p => (double)p.NetSales).ToList(), "brand", true),
            // Only someone who may see profit gets a profit series.
            CanSeeProfit
                ? new("Profit", series.Select(p => (double)(p.Profit ?? 0)).ToList(), "accent")
                : null,
        }.OfType<ChartSeries>().ToList()
        : null;

    // ---- Payment mix and the rest -----------------------------------------

    /// <summary>One row: left-aligned text in one column, an amount right-aligned in another still.</summary>
    public IReadOnlyList<TenderAmountRow> Tenders => Data?.Tenders?.Select(t =>
        new TenderAmountRow(Fmt.Tender(t.Tender), Rs(t.Amount))).ToList() ?? [];

    public IReadOnlyList<TopItemRow> TopItems => Data?.TopTitles?.Select((t, i) =>
        new TopItemRow(i + 1, BidiText.Safe(t.Title), Fmt.Qty(t.Qty) + " sold", Rs(t.Revenue))).ToList() ?? [];

    public IReadOnlyList<DashboardAlertDto> Attention => Data?.Attention ?? [];

    public bool ShowMoney => Data?.Money is not null;
    public IReadOnlyList<MoneyRow> MoneyRows => Data?.Money is not { } money
        ? (IReadOnlyList<MoneyRow>)[]
        :
        [
            .. (money.Accounts ?? []).Select(a => new MoneyRow(a.Name, Rs(a.Balance),
                a.Balance < 0 ? "danger" : "ink", null)),
            new("Customers owe you (khata)", Rs(money.CustomersOwe), "success",
                "reports?tab=aging"),
            new("You owe suppliers", Rs(money.OwedToSuppliers), "danger",
                "reports?tab=aging&party=supplier"),
        ];

    /// <summary>
    /// The changeover checklist, with <c>printer</c> patched locally — this till
    /// knows whether it has a printer set up. The other keys stay the server's,
    /// so a step done server-side cannot be put back to pending.
    /// </summary>
    public IReadOnlyList<StepRow> Checklist => Data?.Checklist
        .Select(s => new StepRow(s, s.Done || (s.Key == "printer" && _settings.HasPrinter)))
        .ToList() ?? [];

    public int ChecklistDone => Checklist.Count(s => s.Done);
    public string ChecklistCount => $"{ChecklistDone} of {Checklist.Count} done";
    public double ChecklistProgress => Checklist.Count == 0 ? 0 : (double)ChecklistDone / Checklist.Count;

    /// <summary>Hide a card that is empty, rather than show "0 of 0".</summary>
    public bool ShowChecklist => Data?.Checklist is { Count: > 0 };

    public bool ShowActivity => Data?.Activity is not null;
    public IReadOnlyList<ActivityRow> Activity => Data?.Activity?.Select(a =>
        new ActivityRow(a.Label, a.Who, Freshness.Ago(a.AtUtc))).ToList() ?? [];

    public override Task LoadAsync() => RunAsync(async () => Data = await _api.DashboardAsync());

    /// <summary>
    /// Back to this tab after another: refetch. A dashboard left showing
    /// yesterday's till is worse than one that takes a moment to fill back in.
    /// </summary>
    public override Task ShownAgainAsync() => LoadAsync();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>
    /// Navigate to a link the server handed back. An empty one just does nothing.
    /// </summary>
    [RelayCommand]
    private Task OpenAsync(string? link) => string.IsNullOrWhiteSpace(link)
        ? Task.CompletedTask
        : Shell.NavigateAsync(link);

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Today against yesterday, as a rounded percentage with an arrow; null when
    /// yesterday has nothing to compare with.
    /// </summary>
    public static string? Trend(decimal today, decimal yesterday)
    {
        if (yesterday <= 0) return null;
        var pct = decimal.Round((today - yesterday) / yesterday * 100, 0, MidpointRounding.AwayFromZero);
        return pct > 0 ? "▲ " + pct.ToString("#,##0", Invariant) + "%"
            : pct < 0 ? "▼ " + (-pct).ToString("#,##0", Invariant) + "%"
            : "same as yesterday";
    }

    private static string Rs(decimal amount) => "Rs " + Fmt.Money(amount);
}
