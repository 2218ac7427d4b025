using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Post a gateway settlement, matched line by line. Two ways in: the cashier types what the
/// gateway's report says (a test-card batch has no file), or PriveLio parsed the file and these
/// are its lines. Either way they land in the same pending table.
///
/// Preview runs the same matcher the server will at Post, so what the cashier sees is what is
/// posted: every line landing on a bill, with its fee and tax, and the one money account the
/// clearing account is drained into. The lines can be undone and re-matched before that.
/// </summary>
public sealed partial class GatewaySettlementDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private GatewaySettlementRequest _request;

    public GatewaySettlementDialogViewModel(
        StoreApi api,
        GatewaySettlementRequest seed,
        IReadOnlyList<MoneyAccountDto> accounts,
        IReadOnlyList<ExpenseCategoryDto> categories)
    {
        _api = api;
        _request = seed;
        _matches.AddRange(seed.Matches ?? Array.Empty<GatewayManualMatchInput>());
        Accounts = accounts;
        Categories = categories;
        Reference = seed.Reference;
        SettlementDate = seed.SettlementDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        // A file gets the real schedule from its own fee rows once previewed, so what is typed
        // here is only the seed. A statement's fee never is: it was withheld off its gross sales.
        Fee = seed.Fee.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture);
        FeeTax = seed.FeeTax.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture);
        Account = accounts.FirstOrDefault(a => a.Id == seed.MoneyAccountId);
        Category = categories.FirstOrDefault(c => c.Code == (seed.FeeCategory ?? "gateway_fees"));
    }

    public override string Title => _request.Source == "csv"
        ? "Settlement file " + _request.FileName
        : "Enter a settlement";

    public override double Width => 940;

    public IReadOnlyList<MoneyAccountDto> Accounts { get; }
    public IReadOnlyList<ExpenseCategoryDto> Categories { get; }

    /// <summary>A parsed file, or typed lines. Decides which numbers are read from where.</summary>
    public bool FromFile => _request.Source == "csv";

    public ObservableCollection<SettlementLineRow> Lines { get; } = new();
    public ObservableCollection<UnsettledRow> Candidates { get; } = new();
    public ObservableCollection<string> Problems { get; } = new();

    /// <summary>What the gateway says came back, once a preview shows its name.</summary>
    public string ProviderText => Preview?.ProviderName ?? GatewayProviders.Name(_request.Provider);
    public string ProviderShortText => GatewayProviders.ShortName(_request.Provider);
    public bool IsTest => GatewayProviders.IsTest(_request.Provider);

    public string GrossText => $"Rs {Preview?.Gross ?? 0m:#,##0.00}";
    public string NetText => $"Rs {Preview?.Net ?? 0m:#,##0.00}";
    public string ClearingText => $"Rs {Preview?.Clearing ?? 0m:#,##0.00}";
    public string DifferenceText => $"Rs {Preview?.Difference ?? 0m:#,##0.00}";
    public string LandingText => Preview?.MoneyAccount is { } account ? "Lands in " + account : string.Empty;
    public bool NeedsReason => Preview?.NeedsReason ?? false;
    public bool CanMatch => SelectedLine is { IsUnmatched: true } && SelectedCandidate != null;

    public string SummaryText => Preview is { } p
        ? $"{p.Lines.Count(l => l.Match != "none")} of {p.Lines.Count} line(s) matched"
            + (p.Unsettled.Count > 0 ? $"; {p.Unsettled.Count} payment(s) of this gateway are not in it" : string.Empty)
        : string.Empty;

    [ObservableProperty] private string _reference = string.Empty;
    [ObservableProperty] private string _settlementDate = string.Empty;
    [ObservableProperty] private string _fee = "0";
    [ObservableProperty] private string _feeTax = "0";
    [ObservableProperty] private MoneyAccountDto? _account;
    [ObservableProperty] private ExpenseCategoryDto? _category;
    [ObservableProperty] private string _differenceReason = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMatch))]
    private SettlementLineRow? _selectedLine;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMatch))]
    private UnsettledRow? _selectedCandidate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProviderText))]
    [NotifyPropertyChangedFor(nameof(GrossText))]
    [NotifyPropertyChangedFor(nameof(NetText))]
    [NotifyPropertyChangedFor(nameof(ClearingText))]
    [NotifyPropertyChangedFor(nameof(DifferenceText))]
    [NotifyPropertyChangedFor(nameof(LandingText))]
    [NotifyPropertyChangedFor(nameof(NeedsReason))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private GatewaySettlementPreviewDto? _preview;

    /// <summary>What the cashier says when a line really is a payment the match would not find.</summary>
    [ObservableProperty] private string _matchReason = string.Empty;

    /// <summary>
    /// Every manual match made so far, sent with every preview so they survive a re-read. Removing
    /// a line drops its matches and those of every line after it, whose numbers shift.
    /// </summary>
    private readonly List<GatewayManualMatchInput> _matches = new();

    /// <summary>What to post, once the cashier has read the preview and agreed with it.</summary>
    public GatewaySettlementRequest Request()
    {
        var fee = Parse.Decimal(Fee);
        var tax = Parse.Decimal(FeeTax);
        return _request with
        {
            Reference = Reference.Trim(),
            SettlementDate = Parse.Date(SettlementDate)!.Value,
            MoneyAccountId = Account?.Id,
            Fee = FromFile ? _request.Fee : fee!.Value,
            FeeTax = FromFile ? _request.FeeTax : tax!.Value,
            Net = FromFile ? _request.Net : null,
            Matches = _matches.ToList(),
            FeeCategory = Category?.Code,
            DifferenceReason = string.IsNullOrWhiteSpace(DifferenceReason) ? null : DifferenceReason.Trim(),
        };
    }

    [RelayCommand]
    public async Task PreviewAsync()
    {
        GatewaySettlementPreviewDto? preview = null;
        if (!await TryAsync(async () => preview = await _api.PreviewGatewaySettlementAsync(Request()))
            || preview == null)
        {
            return;
        }

        Preview = preview;
        // With no account chosen yet, take the one the preview lands the money in.
        Account ??= Accounts.FirstOrDefault(a => a.Id == preview.MoneyAccountId);
        Lines.Clear();
        foreach (var line in preview.Lines)
        {
            Lines.Add(new SettlementLineRow(line));
        }

        Candidates.Clear();
        foreach (var unsettled in preview.Unsettled.Where(u => u.OnBill))
        {
            Candidates.Add(new UnsettledRow(unsettled));
        }

        Problems.Clear();
        foreach (var problem in preview.Problems)
        {
            Problems.Add(problem);
        }

        // Land on the first unmatched line.
        SelectedLine = Lines.FirstOrDefault(l => l.IsUnmatched);
        SelectedCandidate = null;
    }

    [RelayCommand]
    private async Task MatchAsync()
    {
        if (SelectedLine is not { IsUnmatched: true } line || SelectedCandidate is not { } candidate)
        {
            Error = "Choose a line that is not matched and the payment it is.";
            return;
        }

        if (string.IsNullOrWhiteSpace(MatchReason))
        {
            Error = "Say why this line is that payment (e.g. the gateway's report shows our order number).";
            return;
        }

        _matches.RemoveAll(m => m.LineNo == line.Line.LineNo);
        _matches.Add(new GatewayManualMatchInput(line.Line.LineNo, candidate.Payment.PaymentIntentId, MatchReason.Trim()));
        MatchReason = string.Empty;
        await PreviewAsync();
    }

    /// <summary>
    /// The cashier adds one of the gateway's unsettled payments to a typed settlement, as the
    /// lines it reads as, so the next preview checks it with the rest.
    /// </summary>
    [RelayCommand]
    private async Task AddPaymentAsync(UnsettledRow row)
    {
        if (row == null || FromFile)
        {
            return;
        }

        _request = _request with
        {
            Lines = _request.Lines
                .Concat(GatewayReconciliationViewModel.Lines(row.Payment))
                .ToList(),
        };
        await PreviewAsync();
    }

    [RelayCommand]
    private async Task RemoveLineAsync(SettlementLineRow? row)
    {
        if (row == null || FromFile)
        {
            return;
        }

        var lines = _request.Lines.ToList();
        lines.RemoveAt(row.Line.LineNo - 1);
        _matches.RemoveAll(m => m.LineNo >= row.Line.LineNo);
        _request = _request with { Lines = lines };
        await PreviewAsync();
    }

    [RelayCommand]
    private async Task PostAsync()
    {
        if (string.IsNullOrWhiteSpace(Reference))
        {
            Error = "Enter the gateway's reference for the settlement (its payout ID).";
            return;
        }

        if (NeedsReason && string.IsNullOrWhiteSpace(DifferenceReason))
        {
            Error = "This settlement differs from what PriveLio booked by " + DifferenceText
                + ". Match the lines, or say why it differs.";
            return;
        }

        GatewaySettlementDto? posted = null;
        if (await TryAsync(async () => posted = await _api.PostGatewaySettlementAsync(Request())) && posted != null)
        {
            Posted = posted;
            Complete();
        }
    }

    public GatewaySettlementDto? Posted { get; private set; }
}
