/*
 * Lists returns for a date range one page at a time, with a search query and range totals, and
 * starts returns with or without a bill. Picking a period preset sets From and To and reloads at
 * page one. The custom preset instead waits for typed dates, which the Search command checks. Each
 * load fetches PageSize rows from the store API, replaces Rows, and stores the total and summary.
 * Their change handlers then refresh the paging and summary text. Opening or creating a return
 * pushes a detail page through the shell.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class ReturnsViewModel : PageViewModel
{
    private const int PageSize = 50;
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly ReceiptPrinter _printer;
    private readonly TerminalSettings _settings;
    /// <summary>
    /// Reload does nothing until the constructor sets this at its end.
    /// </summary>
    private bool _ready;

    [ObservableProperty] private FilterOption _preset;
    [ObservableProperty] private DateOnly _from;
    [ObservableProperty] private DateOnly _to;
    [ObservableProperty] private string _fromText;
    [ObservableProperty] private string _toText;
    [ObservableProperty] private ReturnsSummaryDto? _summary;
    [ObservableProperty] private int _total;

    /// <summary>
    /// Either permission allows a return here, while CanReturn further down checks only
    /// sale.return.
    /// </summary>
    public bool CanTakeReturns => _session.Can("sale.return") || _session.Can("sale.post");

    [RelayCommand]
    private async Task ReturnWithoutBillAsync()
    {
        var dialog = new ReturnWithoutBillDialogViewModel(Shell, _api, _session);
        // Stops if the dialog was cancelled or closed without a posted return.
        if (!await Shell.ShowDialogAsync(dialog) || dialog.Posted is not { } posted)
            return;

        Shell.Notify(
            $"{posted.Number}: refunded Rs {posted.Total:#,##0.00} ({Fmt.Tender(posted.RefundTender)}) without a bill.",
            ToastKind.Success);

        // The receipt prints only when the receipt settings ask for auto-print and the terminal
        // has a printer, and this happens before the detail page opens.
        if (_session.Receipt.AutoPrint && _settings.HasPrinter)
            await Shell.RunAsync(async () => await _printer.PrintReturnAsync(posted));

        await Shell.OpenAsync(new ReturnDetailViewModel(Shell, _api, _session, _printer, _settings, posted.Id));
    }

    public ObservableCollection<ReturnListRow> Rows { get; } = [];
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private int _page = 1;

    public ReturnsViewModel(ShellViewModel shell, StoreApi api, Session session,
        ReceiptPrinter printer, TerminalSettings settings) : base(shell)
    {
        _api = api;
        _session = session;
        _printer = printer;
        _settings = settings;

        // The default period is the month around the store's business date. The backing fields are
        // assigned directly, so the change handlers do not run during construction.
        _preset = Periods.Presets.Single(p => p.Value == "month");
        (_from, _to) = Periods.Range(_preset.Value, session.Store.BusinessDate);
        _fromText = Periods.Date(_from);
        _toText = Periods.Date(_to);
        _ready = true;
    }

    public override string Title => "Returns";
    public override string Subtitle => Periods.Text(From, To);
    public IReadOnlyList<FilterOption> Presets => Periods.Presets;
    public bool CanReturn => _session.Can("sale.return");
    public bool IsCustom => Preset.Value == "custom";
    public string PageText => Periods.PageText(Page, PageSize, Total);
    public string FooterText => Total == 0 ? "No returns to show" : "Returns " + PageText + " · click a return to open it";
    public bool CanPrevious => Page > 1;
    /// <summary>
    /// With Total 120 and PageSize 50, page 2 gives 100 &lt; 120, so Next is allowed; page 3 gives
    /// 150, so it is not.
    /// </summary>
    public bool CanNext => Page * PageSize < Total;
    public string CountText => (Summary?.Returns ?? 0).ToString("#,##0", CultureInfo.InvariantCulture);
    public string TotalText => Rs(Summary?.Total ?? 0m);
    /// <summary>
    /// Shows the tax refunded only when a summary exists and its tax is above zero.
    /// </summary>
    public string TotalCaption => Summary is { Tax: > 0m } s ? $"Tax refunded {Rs(s.Tax)}" : "Tax included";
    public string CashText => Rs(Summary?.Cash ?? 0m);
    public string AccountText => Rs(Summary?.ToAccount ?? 0m);

    private void PagingChanged()
    {
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(CanPrevious));
        OnPropertyChanged(nameof(CanNext));
    }

    private void Reload()
    {
        if (!_ready) return;
        // A new period starts from the first page, and the load is started without being awaited.
        Page = 1;
        _ = LoadAsync();
    }

    public override Task LoadAsync()
    {
        return RunAsync(async () =>
        {
            ReturnListDto result = await _api.ReturnsAsync(From, To, Query, Page, PageSize);

            Rows.Clear();
            foreach (ReturnSummaryDto row in result.Items)
                Rows.Add(new ReturnListRow(row, From != To));

            // Assigning these runs OnTotalChanged and OnSummaryChanged, which refresh the derived
            // text.
            Total = result.Total;
            Summary = result.Summary;
        });
    }

    public override Task ShownAgainAsync()
    {
        return LoadAsync();
    }

    [RelayCommand]
    private void Search()
    {
        if (IsCustom)
        {
            DateOnly? start = Parse.Date(FromText);
            DateOnly? end = Parse.Date(ToText);
            // Both dates must parse, and the end may equal the start but not come before it; on
            // failure From and To keep their earlier values.
            if (start is null || end is null || end < start)
            {
                Shell.Notify("Type the dates as day-month-year, for example 01-09-2026, with the end on or after the start.", ToastKind.Warning);
                return;
            }
            From = start.Value;
            To = end.Value;
        }
        // Non-custom presets have already set From and To, so this only resets the page and
        // reloads with the current query.
        Page = 1;
        _ = LoadAsync();
    }

    [RelayCommand]
    private Task PreviousPageAsync()
    {
        // Repeats the CanPrevious check so that an invoked command cannot move below page 1.
        if (!CanPrevious) return Task.CompletedTask;
        Page -= 1;
        return LoadAsync();
    }

    [RelayCommand]
    private Task NextPageAsync()
    {
        if (!CanNext) return Task.CompletedTask;
        Page += 1;
        return LoadAsync();
    }

    [RelayCommand]
    private Task OpenAsync(ReturnListRow row)
    {
        return Shell.OpenAsync(new ReturnDetailViewModel(Shell, _api, _session, _printer, _settings, row.Id));
    }

    [RelayCommand]
    private async Task NewReturnAsync()
    {
        var find = new FindBillDialogViewModel(_api);
        if (!await Shell.ShowDialogAsync(find) || find.Found is not { } sale) return;

        // A null result opens no detail page.
        ReturnDto? created = await ReturnFlow.RunAsync(Shell, _api, _session, _printer, _settings, sale);
        if (created is not null)
            await Shell.OpenAsync(new ReturnDetailViewModel(Shell, _api, _session, _printer, _settings, created.Id));
    }

    private static string Rs(decimal amount) => "Rs " + Fmt.Money(amount);
    partial void OnPresetChanged(FilterOption value)
    {
        OnPropertyChanged(nameof(IsCustom));
        // Choosing the custom preset only changes IsCustom; the typed dates apply when Search
        // runs.
        if (value.Value == "custom") return;
        (From, To) = Periods.Range(value.Value, _session.Store.BusinessDate);
        FromText = Periods.Date(From);
        ToText = Periods.Date(To);
        Reload();
    }

    partial void OnFromChanged(DateOnly value) => OnPropertyChanged(nameof(Subtitle));
    partial void OnToChanged(DateOnly value) => OnPropertyChanged(nameof(Subtitle));
    partial void OnSummaryChanged(ReturnsSummaryDto? value)
    {
        // All five summary texts read Summary, so each must be re-announced when it changes.
        foreach (string name in new[] { nameof(CountText), nameof(TotalText), nameof(TotalCaption), nameof(CashText), nameof(AccountText) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Page and Total both feed PageText, FooterText, CanPrevious and CanNext.
    /// </summary>
    partial void OnPageChanged(int value) => PagingChanged();
    partial void OnTotalChanged(int value) => PagingChanged();
}
