using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// A note or coin on the counting sheet.
/// </summary>
public sealed record Denomination(int Value)
{
    public string Label => Value < 10 ? $"Rs {Value} coins" : $"Rs {Value:#,##0} notes";
}

/// <summary>
/// One denomination row on a counting sheet.
/// </summary>
public sealed partial class DenominationRow : ObservableObject
{
    private readonly Action changed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Amount))]
    private string _count;

    public DenominationRow(Denomination d, Action changed)
    {
        this.changed = changed;
        Denomination = d;
        _count = string.Empty;
    }

    public Denomination Denomination { get; }

    public decimal Amount => IsWrong ? 0 : (Parse.Decimal(Count) ?? 0) * Denomination.Value;

    public bool IsWrong => Parse.Decimal(Count) is { } n && (n < 0 || n != decimal.Truncate(n));

    partial void OnCountChanged(string value) => changed();
}

/// <summary>The closing count for one cash sheet (the till's, or a later one's).</summary>
public sealed partial class CloseShiftDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly ShiftDto _shift;

    public CloseShiftDialogViewModel(StoreApi api, ShiftDto shift, CashSettingsDto? cash = null)
    {
        _api = api;
        _shift = shift;
        var settings = cash ?? CashSettingsDto.Default;
        ByNotes = settings.CountByDenomination;
        Blind = settings.BlindClose;
        Rows = ByNotes ? [.. CashSettingsDto.Denominations.Select(v => new DenominationRow(new Denomination(v), CountChanged))] : [];
        _expected = Blind ? null : shift.ExpectedCash;
    }

    public override string Title => "Close shift " + _shift.Number;
    public override double Width => ByNotes ? 640 : 520;

    /// <summary>Count by notes and coins, or just enter a total.</summary>
    public bool ByNotes { get; }
    public bool TypesTotal => !ByNotes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Counted), nameof(Difference), nameof(DifferenceText))]
    private string _countedText = string.Empty;

    public bool Blind { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsExpected), nameof(Difference), nameof(DifferenceText))]
    private decimal? _expected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsExpected))]
    private ShiftDto? _closed;

    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>Every note and coin the counting sheet lists.</summary>
    public IReadOnlyList<DenominationRow> Rows { get; }
    public IReadOnlyList<DenominationRow> FirstColumn => [.. Rows.Take(5)];
    public IReadOnlyList<DenominationRow> SecondColumn => [.. Rows.Skip(5)];

    /// <summary>What the drawer holds. Summed from the denominations, or typed.</summary>
    public decimal Counted => ByNotes ? Rows.Sum(r => r.Amount) : Parse.Decimal(CountedText) ?? 0;

    /// <summary>The expected amount is not shown while counting blind, nor once the count is saved.</summary>
    public bool ShowsExpected => !Blind && Expected is not null && Closed is null;

    public decimal? Difference => Expected is { } e ? Counted - e : null;

    public string DifferenceText => Difference switch
    {
        null => string.Empty,
        0 => "The count matches the expected cash.",
        decimal d and < 0 => $"Short by Rs {-d:#,##0.00}",
        var d => $"Over by Rs {d:#,##0.00}",
    };

    public string Instruction
        => (ByNotes ? "Count the notes and coins in the drawer." : "Count the cash in the drawer and enter the total.")
           + (Blind ? " The expected amount is shown only after your count is saved." : " The expected amount is shown as you count.");

    private void CountChanged()
    {
        OnPropertyChanged(nameof(Counted));
        OnPropertyChanged(nameof(Difference));
        OnPropertyChanged(nameof(DifferenceText));
    }

    public async Task LoadExpectedAsync()
    {
        if (Blind)
            return;

        await TryAsync(async () => Expected = (await _api.ShiftAsync(_shift.Id)).ExpectedCash);
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Once the count has been recorded, confirming again just dismisses
        // the dialogue.
        if (Closed is not null)
        {
            Complete();
            return;
        }

        // With notes, the count is derived from them; a blank row counts as
        // none. A row only fails when what was typed into it is wrong.
        if (ByNotes && Rows.FirstOrDefault(r => r.IsWrong) is { } wrong)
        {
            Error = "Enter a whole number of " + wrong.Denomination.Label + ".";
            return;
        }

        if (!ByNotes && (Parse.Decimal(CountedText) is not { } typed || typed < 0))
        {
            Error = "Enter the cash counted in the drawer, e.g. 12500.";
            return;
        }

        var denominations = ByNotes
            ? Rows.Where(r => r.Amount > 0)
                .ToDictionary(r => r.Denomination.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                              r => (int)(Parse.Decimal(r.Count) ?? 0))
            : null;

        await TryAsync(async () =>
        {
            Closed = await _api.CloseShiftAsync(_shift.Id,
                new CloseShiftRequest(Counted, denominations, Notes));
        });
    }
}
