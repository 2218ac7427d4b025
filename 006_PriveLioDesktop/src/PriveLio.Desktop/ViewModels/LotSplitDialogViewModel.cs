using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One choice of stock lot for a product, or the earliest-expiry-first fall-back.</summary>
/// <param name="ExpiryDate">The date printed on the goods, or null where the pack carries none.</param>
/// <param name="BatchNo">The batch number printed with it, or null.</param>
/// <param name="Qty">The lot's quantity in the base unit.</param>
/// <param name="BaseUnitCode">The product's base unit, for what the choice reads as.</param>
/// <param name="IsEarliest">True for the row that takes the earliest expiry first instead of
/// naming a lot.</param>
public sealed record LotChoice(
    DateOnly? ExpiryDate,
    string? BatchNo,
    decimal Qty,
    string BaseUnitCode,
    bool IsEarliest = false)
{
    /// <summary>"Earliest expiry first", the fall-back every list of choices starts with.</summary>
    public static LotChoice Earliest { get; } = new(null, null, 0, string.Empty, IsEarliest: true);

    /// <summary>One lot's caption: its date, its batch number, and what is in it - or the
    /// fall-back's text.</summary>
    public string Label => IsEarliest
        ? "Earliest expiry first"
        : $"{ExpiryDate?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? "No date"}" +
          $"{(string.IsNullOrEmpty(BatchNo) ? string.Empty : " · " + BatchNo)} " +
          $"({Qty.ToString("#,##0.###", CultureInfo.InvariantCulture)} {BaseUnitCode})";

    /// <summary>The fall-back first, then every lot on the shop floor in the given state that
    /// still holds stock.</summary>
    public static IReadOnlyList<LotChoice> For(ProductStockDto stock, string state)
    {
        var floor = stock.Places.FirstOrDefault(p => p.IsShopFloor)?.LocationId;
        var choices = new List<LotChoice> { Earliest };
        choices.AddRange(
            (stock.Lots ?? Array.Empty<StockLotDto>())
            .Where(l => l.LocationId == floor && l.State == state && l.Qty > 0)
            .Select(l => new LotChoice(l.ExpiryDate, l.BatchNo, l.Qty, stock.BaseUnitCode))
        );
        return choices;
    }

    /// <summary>The lot input this choice asks for with the given quantity: the named date and
    /// batch, or null for the fall-back.</summary>
    public IReadOnlyList<LotInput>? Input(decimal baseQty) => IsEarliest
        ? null
        : new[] { new LotInput(ExpiryDate, BatchNo, baseQty) };
}

/// <summary>One line in the lots table of LotSplitDialog: its fields and their errors. A change
/// of quantity tells the dialog to recount its total.</summary>
public sealed partial class LotEntryRow : ObservableObject
{
    private readonly Action _changed;

    public LotEntryRow(Action changed)
    {
        _changed = changed;
        _expiry = string.Empty;
        _batch = string.Empty;
        _qty = string.Empty;
    }

    [ObservableProperty] private string _expiry;
    [ObservableProperty] private string _batch;
    [ObservableProperty] private string _qty;

    [ObservableProperty] private string? _expiryError;
    [ObservableProperty] private string? _batchError;
    [ObservableProperty] private string? _qtyError;

    partial void OnExpiryChanged(string value) { ExpiryError = null; }
    partial void OnBatchChanged(string value) { BatchError = null; }

    partial void OnQtyChanged(string value)
    {
        QtyError = null;
        _changed();
    }
}

/// <summary>
/// Splits one line's quantity into dated, batched lots that the operator types in: one
/// {(date,batch),qty} row per date the goods carry.
///
/// The sum of the typed quantities must equal the line's total: until it does, Save answers
/// with the difference rather than closing.
/// </summary>
public sealed partial class LotSplitDialogViewModel : DialogViewModel
{
    private readonly DateOnly _today;
    private readonly bool _dateRequired;
    private readonly bool _refusePast;

    public LotSplitDialogViewModel(
        string item,
        decimal total,
        string unitCode,
        IEnumerable<LotInput> start,
        DateOnly today,
        bool dateRequired = true,
        bool refusePast = true,
        string? intro = null)
    {
        Item = item;
        Total = total;
        UnitCode = unitCode;
        _today = today;
        _dateRequired = dateRequired;
        _refusePast = refusePast;
        Intro = intro ?? $"Enter each date printed on the goods, with its batch number if the pack shows one. The lots must add up to the {Fmt.Qty(total)} {unitCode} this line brings in; sales use the earliest date first.";

        foreach (var c in start)
            Rows.Add(new LotEntryRow(Changed)
            {
                Expiry = c.ExpiryDate?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? string.Empty,
                Batch = c.BatchNo ?? string.Empty,
                Qty = c.Qty > 0 ? Fmt.Qty(c.Qty).Replace(",", string.Empty) : string.Empty
            });
        // Where the line had no lots yet, start with one row holding the whole total.
        if (Rows.Count == 0)
            Rows.Add(new LotEntryRow(Changed) { Qty = Fmt.Qty(total).Replace(",", string.Empty) });
    }

    public override string Title => "Lots of " + Item;
    public override double Width => 620;

    public string Item { get; }
    public decimal Total { get; }
    public string UnitCode { get; }
    public string Intro { get; }

    /// <summary>The Expiry column's prompt: whether a blank date is allowed.</summary>
    public string DatePlaceholder => _dateRequired ? "dd-mm-yyyy" : "dd-mm-yyyy or blank";

    public ObservableCollection<LotEntryRow> Rows { get; } = new();
    public IReadOnlyList<LotInput> Lots { get; private set; } = Array.Empty<LotInput>();

    /// <summary>What the rows add up to now, in the line's unit; rows that do not read count as 0.</summary>
    public decimal Entered => Rows.Sum(r => Parse.Decimal(r.Qty) ?? 0);

    /// <summary>The line under the lots: what they add up to, what that is beside the line's
    /// total, and what is wrong when it is not.</summary>
    public string TotalText
    {
        get
        {
            var left = Total - Entered;
            if (left == 0) return $"The lots add up to {Fmt.Qty(Total)} {UnitCode}, as the line brings in.";
            return left > 0
                ? $"{Fmt.Qty(Entered)} of {Fmt.Qty(Total)} {UnitCode} in lots: {Fmt.Qty(left)} still to place."
                : $"{Fmt.Qty(Entered)} {UnitCode} in lots: {Fmt.Qty(-left)} more than the line's {Fmt.Qty(Total)}.";
        }
    }

    public bool AddsUp => Entered == Total;

    private void Changed()
    {
        OnPropertyChanged(nameof(Entered));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(AddsUp));
    }

    [RelayCommand]
    private void AddRow()
    {
        var left = Total - Entered;
        Rows.Add(new LotEntryRow(Changed)
        {
            Qty = left > 0 ? Fmt.Qty(left).Replace(",", string.Empty) : string.Empty
        });
        Changed();
    }

    [RelayCommand]
    private void RemoveRow(LotEntryRow? row)
    {
        if (row is null || Rows.Count <= 1) return;
        Rows.Remove(row);
        Changed();
    }

    [RelayCommand]
    private void Save()
    {
        Error = null;
        var lots = new List<LotInput>();
        var ok = true;

        foreach (var row in Rows)
        {
            var qty = Parse.Decimal(row.Qty);
            if (qty is null or <= 0 || Math.Round(qty.Value, 3) != qty.Value)
            {
                row.QtyError = "Enter how many, up to 3 decimals.";
                ok = false;
            }

            DateOnly? date = null;
            var text = row.Expiry.Trim();
            if (text.Length == 0)
            {
                if (_dateRequired) { row.ExpiryError = "Enter the date printed on the goods."; ok = false; }
            }
            else
            {
                var parsed = Parse.Date(text);
                if (parsed is null) { row.ExpiryError = "Day first, as 31-12-2026."; ok = false; }
                else if (_refusePast && parsed.Value < _today)
                {
                    row.ExpiryError = "Already past: expired goods are not received into stock."; ok = false;
                }
                else date = parsed.Value;
            }

            var batch = row.Batch.Trim();
            if (batch.Length > 40) { row.BatchError = "Keep it to 40 characters."; ok = false; }

            if (ok)
                lots.Add(new LotInput(date, batch.Length == 0 ? null : batch.ToUpperInvariant(), qty!.Value));
        }

        if (!ok) { Error = "Correct the marked lots."; return; }

        if (lots.Sum(l => l.Qty) != Total) { Error = TotalText; return; }

        // Rows with the same date and batch are one lot: their quantities are added up.
        Lots = lots
            .GroupBy(l => (l.ExpiryDate, l.BatchNo))
            .Select(g => new LotInput(g.Key.ExpiryDate, g.Key.BatchNo, g.Sum(l => l.Qty)))
            .ToList();
        Complete();
    }

    /// <summary>The lots in one line of text: "31-12-2026 (B1) × 5 kg, no date × 2 kg".</summary>
    public static string Words(IReadOnlyList<LotInput> lots, string unitCode) =>
        string.Join(", ", lots.Select(l =>
            (l.ExpiryDate?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? "no date") +
            (l.BatchNo is null ? string.Empty : " (" + l.BatchNo + ")") +
            " × " + Fmt.Qty(l.Qty) + " " + unitCode));
}
