/*
 * Builds the editable lot rows for one count line, keeps a running total in step with them, and
 * turns them into checked lot counts on save. The constructor seeds rows from the line's lots,
 * preferring counts already edited for this line over the recorded ones, then appends edited lots
 * the line does not list. Each row gets Changed as its callback so that TotalText can be
 * refreshed. Save checks rows in order, stops at the first bad one, and only when all pass fills
 * Lots and calls Complete.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Counting one line's stock lot by lot.
///
/// The lots that hold stock are listed, and a lot listed here and left on zero counts
/// as none found. A lot that turns up only in this counting is added underneath.
/// </summary>
public sealed partial class LotCountDialogViewModel : DialogViewModel
{
    public string Item { get; }
    public string UnitCode { get; }
    public override string Title => $"Count {Item} by lot";
    public override double Width => 640;
    public string Intro =>
        "Count each date (and batch) on the shelf. A lot listed here and left blank counts as none found; add a lot the records do not have. Posting puts each lot right, and the item's total is the lots added up. A lot that arrives after this list was opened is left as it is.";

    public ObservableCollection<LotCountRow> Rows { get; } = [];
    /// <summary>
    /// Holds the date and batch of each listed lot from the line, in row order; rows added as new
    /// are never put here.
    /// </summary>
    public List<LotKeyInput> Shown { get; } = [];
    public IReadOnlyList<LotCountInput> Lots { get; private set; } = [];

    /// <summary>
    /// When true a count may carry up to 3 decimals; otherwise only whole numbers pass Save.
    /// </summary>
    private readonly bool _loose;

    public LotCountDialogViewModel(CountRow row, bool loose = false)
    {
        Item = row.DisplayTitle;
        UnitCode = row.Line.BaseUnitCode;
        _loose = loose;
        var edited = row.LotCounts;

        foreach (var lot in row.Line.Lots ?? [])
        {
            // An edited count for the same expiry and case-insensitive batch wins; with no edits
            // at all the lot's recorded count is used; if edits exist but not for this lot, the
            // field starts blank.
            var counted = edited?.FirstOrDefault(t =>
                t.ExpiryDate == lot.ExpiryDate
                && string.Equals(t.BatchNo ?? "", lot.BatchNo ?? "", StringComparison.OrdinalIgnoreCase))?.Counted
                ?? (edited is null ? lot.Counted : null);
            // A lot now down to nothing stays on the list only when it was counted
            // before or is counted in this pass.
            if (lot.BookNow <= 0m)
            {
                var carried = lot.Counted is not null || (edited?.Any(t =>
                    t.ExpiryDate == lot.ExpiryDate
                    && string.Equals(t.BatchNo ?? "", lot.BatchNo ?? "", StringComparison.OrdinalIgnoreCase)) ?? false);
                if (!carried)
                    continue;
            }
            Shown.Add(new LotKeyInput(lot.ExpiryDate, lot.BatchNo));
            Rows.Add(new LotCountRow(Changed)
            {
                BookNow = lot.BookNow,
                Expiry = lot.ExpiryDate is { } d ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : string.Empty,
                Batch = lot.BatchNo ?? string.Empty,
                Counted = counted is { } c ? c.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty,
            });
        }
        // Lots counted here that the list does not yet hold.
        foreach (var extra in edited?.Where(t => Rows.All(r =>
            Parse.Date(r.Expiry) != t.ExpiryDate || !string.Equals(r.Batch, t.BatchNo ?? "", StringComparison.OrdinalIgnoreCase))) ?? [])
        {
            // The match above reads each row's dd-MM-yyyy expiry text back through Parse.Date, so
            // an edited lot is only recognised as listed when that text parses to the same date.
            Rows.Add(new LotCountRow(Changed)
            {
                IsNew = true,
                Expiry = extra.ExpiryDate is { } d ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : string.Empty,
                Batch = extra.BatchNo ?? string.Empty,
                Counted = extra.Counted.ToString("0.###", CultureInfo.InvariantCulture),
            });
        }
        // With nothing to list, one blank new row is offered so there is a place to start.
        if (Rows.Count == 0)
            AddLot();
    }

    /// <summary>
    /// Text that does not parse adds as zero here; only Save rejects it.
    /// </summary>
    public string TotalText =>
        $"Counted: {Rows.Sum(r => Parse.Decimal(r.Counted) ?? 0m).ToString("#,##0.###", CultureInfo.InvariantCulture)} {UnitCode} "
        + $"(on record now {Rows.Sum(r => r.BookNow).ToString("#,##0.###", CultureInfo.InvariantCulture)}).";

    private void Changed() => OnPropertyChanged(nameof(TotalText));

    [RelayCommand]
    private void AddLot()
    {
        Rows.Add(new LotCountRow(Changed) { IsNew = true });
        Changed();
    }

    [RelayCommand]
    private void RemoveLot(LotCountRow row)
    {
        // Only rows added in this dialog can go; a listed lot stays and posts as zero if left
        // blank.
        if (row is not null && row.IsNew)
        {
            Rows.Remove(row);
            Changed();
        }
    }

    [RelayCommand]
    private void Save()
    {
        Error = null;
        var lots = new List<LotCountInput>();
        var seen = new HashSet<string>();
        foreach (var r in Rows)
        {
            // A blank count is zero; a new row left wholly blank is skipped.
            var counted = string.IsNullOrWhiteSpace(r.Counted) ? 0m : Parse.Decimal(r.Counted);
            // A listed lot left blank is never skipped and posts as zero; a new row is skipped
            // only when its count, date and batch are all empty.
            var blank = string.IsNullOrWhiteSpace(r.Counted) && r.IsNew
                        && string.IsNullOrWhiteSpace(r.Expiry) && string.IsNullOrWhiteSpace(r.Batch);
            if (blank)
                continue;

            // Rounding to 3 places catches extra decimals: 1.2345 rounds to 1.235 and fails;
            // without loose, 2.5 also fails because it differs from its truncation 2.
            if (counted is null || counted < 0 || decimal.Round(counted.Value, 3) != counted
                || (!_loose && counted != decimal.Truncate(counted.Value)))
            {
                r.Error = _loose ? "0 or more, up to 3 decimals." : $"Whole {UnitCode}, 0 or more.";
                Error = "Correct the marked lots.";
                return;
            }
            DateOnly? expiry = null;
            if (!string.IsNullOrWhiteSpace(r.Expiry))
            {
                if (Parse.Date(r.Expiry) is not { } d)
                { r.Error = "Write the date day first, as 31-12-2026."; Error = "Correct the marked lots."; return; }
                expiry = d;
            }
            var batch = r.Batch.Trim();
            if (batch.Length > 40)
            {
                r.Error = "Keep the batch number to 40 characters.";
                Error = "Correct the marked lots.";
                return;
            }
            // A missing date leaves the date part empty, giving "|AB1"; the batch is upper-cased,
            // so "ab1" and "AB1" on the same date clash.
            var key = $"{expiry:yyyy-MM-dd}|{batch.ToUpperInvariant()}";
            if (!seen.Add(key))
            {
                r.Error = "This date and batch is already counted above.";
                Error = "Correct the marked lots.";
                return;
            }
            // The batch is sent upper-cased, and an empty batch is sent as null.
            lots.Add(new LotCountInput(expiry, batch.Length == 0 ? null : batch.ToUpperInvariant(), counted!.Value));
        }
        if (lots.Count == 0)
        {
            Error = "Count at least one lot.";
            return;
        }
        // Lots is replaced only here, after every row has passed.
        Lots = lots;
        Complete();
    }
}
