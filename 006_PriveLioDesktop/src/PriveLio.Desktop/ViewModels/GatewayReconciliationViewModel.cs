using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using Microsoft.Win32;

namespace PriveLio.Desktop.ViewModels;

/// What the online gateways still owe the shop, and what they paid out: the
/// front door of the gateway-settlement feature.
public sealed partial class GatewayReconciliationViewModel : PageViewModel
{
    private readonly StoreApi api;
    private readonly Session session;

    public GatewayReconciliationViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell)
    {
        this.api = api;
        this.session = session;
        Providers = [];
        Unsettled = [];
        Settlements = [];
        Notices = [];
    }

    public override string Title => "Gateway settlements";
    public override string Subtitle => "What the online gateways still owe the shop, and what they paid out";

    public System.Collections.ObjectModel.ObservableCollection<GatewayTotalsRow> Providers { get; }
    public System.Collections.ObjectModel.ObservableCollection<UnsettledRow> Unsettled { get; }
    public System.Collections.ObjectModel.ObservableCollection<SettlementRow> Settlements { get; }
    public System.Collections.ObjectModel.ObservableCollection<NoticeRow> Notices { get; }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsUnsettledTab), nameof(IsSettlementsTab), nameof(IsNoticesTab))]
    private string tab = "unsettled";
    public bool IsUnsettledTab => Tab == "unsettled";
    public bool IsSettlementsTab => Tab == "settlements";
    public bool IsNoticesTab => Tab == "notices";

    [ObservableProperty] private decimal toArrive;
    [ObservableProperty] private decimal clearingBalance;
    [ObservableProperty] private int unsettledCount;
    [ObservableProperty] private int withDifferences;
    [ObservableProperty] private int unmatchedNotices;
    [ObservableProperty] private int paidWithNoBill;
    [ObservableProperty] private string? oldestText;

    /// Settling is back office work, held to its own permission.
    public bool CanReconcile => session.Can("gateway.reconcile");

    /// The in-house simulator's report, offered only where a tender pays
    /// through the simulator. Real gateways hand their own file.
    public bool CanUseTestReport =>
        CanReconcile && Shell.Store.Payments?.Tenders.Any(t => t.Gateway == "simulator") == true;

    public string UnsettledTabText => $"Not paid out yet ({UnsettledCount})";
    public string SettlementsTabText => $"Settlements ({Settlements.Count})";
    public string NoticesTabText => UnmatchedNotices > 0 ? $"Gateway notices ({UnmatchedNotices} to check)" : $"Gateway notices ({Notices.Count})";

    public string? NoBillText => PaidWithNoBill > 0
        ? $"{PaidWithNoBill} paid online payment(s) are on no bill: PriveLio has not booked them. Complete a bill with each, or mark it refunded (Online payments)."
        : null;

    [RelayCommand]
    private void ShowTab(string tab) => Tab = tab;

    public override async Task LoadAsync() => await RunAsync(async () => Fill(await api.GatewayReconciliationAsync()));

    public void Fill(GatewayReconciliationDto page)
    {
        Providers.Clear();
        foreach (var totals in page.Providers)
        {
            Providers.Add(new GatewayTotalsRow(totals));
        }

        Unsettled.Clear();
        foreach (var payment in page.Unsettled)
        {
            Unsettled.Add(new UnsettledRow(payment));
        }

        Settlements.Clear();
        foreach (var settlement in page.Settlements)
        {
            Settlements.Add(new SettlementRow(settlement));
        }

        Notices.Clear();
        foreach (var notice in page.Notices)
        {
            Notices.Add(new NoticeRow(notice));
        }

        ToArrive = page.Providers.Sum(p => p.ToArrive);
        ClearingBalance = page.ClearingBalance;
        UnsettledCount = page.Unsettled.Count(u => u.OnBill);
        WithDifferences = page.SettlementsWithDifferences;
        UnmatchedNotices = page.UnmatchedNotices;
        PaidWithNoBill = page.PaidWithNoBill;

        // The longest wait any gateway has left: the single number worth
        // glancing at to know whether anything needs a phone call. The oldest
        // is per provider, so it is the largest of those.
        var oldest = page.Providers.Where(p => p.OldestDays is not null).OrderByDescending(p => p.OldestDays).FirstOrDefault();
        OldestText = oldest is null ? "Nothing waiting" : $"Oldest paid {GatewayTotalsRow.Ago(oldest.OldestDays!.Value)}";

        OnPropertyChanged(nameof(UnsettledTabText));
        OnPropertyChanged(nameof(SettlementsTabText));
        OnPropertyChanged(nameof(NoticesTabText));
        OnPropertyChanged(nameof(NoBillText));
    }

    // ------------------------------------------------------------------
    // Settlements
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the gateway's settlement file",
            Filter = "Settlement CSV (*.csv)|*.csv|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        string text;
        try
        {
            text = await File.ReadAllTextAsync(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Shell.Notify($"The file could not be read: {ex.Message}", ToastKind.Error);
            return;
        }

        await OpenCsvAsync(text, Path.GetFileName(dialog.FileName));
    }

    /// Has the store parse the uploaded file and opens the entry form on what
    /// it made of it. A file the store refuses is shown with every mistake the
    /// parser found.
    public async Task<GatewaySettlementDialogViewModel?> OpenCsvAsync(string csv, string fileName, bool show = true)
    {
        GatewaySettlementCsvDto? parsed = null;
        try
        {
            parsed = await api.ParseGatewaySettlementAsync(new ParseGatewaySettlementCsvRequest(csv, fileName));
        }
        catch (ApiException ex) when (string.Equals(ex.Code, "gateway_settlement.csv_invalid", StringComparison.Ordinal))
        {
            var errors = ex.Error.Details.TryGetValue("errors", out var details) ? CsvErrors(details) : [];
            await Shell.ShowDialogAsync(new SettlementFileRefusedDialogViewModel(fileName, errors.Count > 0 ? errors : [ex.Message]));
            return null;
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            Shell.Notify(ex.Message, ToastKind.Error);
            return null;
        }

        return await OpenAsync(parsed.Settlement with { CommandId = Guid.NewGuid() }, show);
    }

    /// The simulator writes its own settlement report, so testing does not
    /// need a file from a real gateway.
    [RelayCommand]
    private async Task TestReportAsync()
    {
        GatewaySettlementFileDto? report = null;
        if (await RunAsync(async () => report = await api.SimulatorSettlementReportAsync()) && report is not null)
        {
            await OpenCsvAsync(report.Csv, report.FileName);
        }
    }

    /// Opens the settlement form on the rows that are ticked, for the provider
    /// of the first of them: each payment's expected lines ride along, so what
    /// is settled without anyone keying it in is exactly what the bills added up.
    [RelayCommand]
    private async Task EnterAsync()
    {
        var rows = Unsettled.Where(u => u.IsPicked && u.Payment.OnBill).Select(u => u.Payment).ToList();
        var provider = rows.FirstOrDefault()?.Provider ?? Providers.FirstOrDefault()?.Totals.Provider ?? "simulator";
        var lines = rows.Where(p => p.Provider == provider)
            .SelectMany(p => Lines(p))
            .ToList();

        await OpenAsync(new GatewaySettlementRequest(
            Guid.NewGuid(),
            provider,
            DateOnly.FromDateTime(DateTime.Today),
            string.Empty,
            null,
            lines,
            0m,
            0m,
            null,
            null,
            null,
            null,
            null,
            "manual",
            null));
    }

    /// One payment's lines exactly as it expects to be paid: the money it took,
    /// and the money it handed back since, because a refunded payment is
    /// withheld from what the gateway owes.
    internal static IEnumerable<GatewaySettlementLineInput> Lines(UnsettledPaymentDto p)
    {
        yield return new GatewaySettlementLineInput("payment", p.ProviderReference ?? string.Empty, p.Amount, null, null, null);
        if (p.RefundToDeduct > 0m)
        {
            yield return new GatewaySettlementLineInput("refund", p.ProviderReference ?? string.Empty, p.RefundToDeduct, null, null, null);
        }
    }

    /// Shows the settlement form on a request: the entry button will seed it,
    /// an imported file, the in-house simulator. Returns the dialog so the
    /// caller can look at its preview.
    public async Task<GatewaySettlementDialogViewModel> OpenAsync(GatewaySettlementRequest seed, bool show = true)
    {
        var categories = new List<ExpenseCategoryDto>();
        try
        {
            categories = await api.ExpenseCategoriesAsync();
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            // Without categories the form still opens.
        }

        var dialog = new GatewaySettlementDialogViewModel(api, seed, Shell.Store.MoneyAccounts ?? [], categories);
        await dialog.PreviewAsync();
        if (!show)
        {
            return dialog;
        }

        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } posted)
        {
            Shell.Notify(
                $"{posted.Number} posted: Rs {posted.Net:#,##0.00} into {posted.MoneyAccount ?? posted.MoneyAccountCode}, fees Rs {posted.Fee + posted.FeeTax:#,##0.00}.",
                ToastKind.Success);
            await LoadAsync();
        }

        return dialog;
    }

    [RelayCommand]
    private async Task OpenSettlementAsync(SettlementRow row)
    {
        GatewaySettlementDto? full = null;
        if (!await RunAsync(async () => full = await api.GatewaySettlementAsync(row.Settlement.Id)) || full is null)
        {
            return;
        }

        var dialog = new GatewaySettlementDetailDialogViewModel(api, full, CanReconcile);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Reversed is { } reversed)
        {
            Shell.Notify($"{reversed.Number} reversed. Its payments are to settle again.", ToastKind.Success);
            await LoadAsync();
        }
    }

    private static List<string> CsvErrors(object? value) => value switch
    {
        System.Collections.Generic.IEnumerable<string> strings => [.. strings],
        System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Array } element =>
            [.. element.EnumerateArray().Select(x => x.GetString() ?? string.Empty)],
        _ => [],
    };
}
