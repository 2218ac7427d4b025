using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

// One product on the open stock count — a mutable row over the recorded
// StockCountLineDto, and the entry state that goes with it.
public sealed partial class CountRow : ObservableObject
{
    // Kept as the typed string so the user can be mid-edit ("9.") with Line
    // unchanged.
    [ObservableProperty]
    private string _counted;

    // Set while SetLotCounts is writing Counted itself: the typed-string path
    // must not clear a just-entered lot breakdown in there.
    private bool _fromLots;

    // The row's entry stamp, as text. While it is set, an unchanged quantity
    // still counts as a change that has to be saved.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Changed))]
    private string _countedAt = string.Empty;

    public CountRow(StockCountLineDto line)
    {
        Line = line;
        _counted = line.Counted?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public StockCountLineDto Line { get; }

    public string DisplayTitle => BidiText.Safe(Line.Description);

    // "⏱ Counted <time>" under the row title — when it was counted, so a long
    // running count shows what's done and what's not. null while the line has
    // no count time.
    public string? CountedAtText =>
        Line.CountedAtUtc is { } t ? ShortTime(t, DateTime.UtcNow) : null;

    // A timestamp as it reads on the counting screen, in shop time (UTC+5): the
    // time alone when it's from today, the date AND time once it isn't.
    // Pure and testable: (utc, now) -> text, no clock of its own.
    public static string ShortTime(DateTime utc, DateTime nowUtc)
    {
        var counted = DateTime.SpecifyKind(utc, DateTimeKind.Utc).AddHours(5);
        return counted.Date == nowUtc.AddHours(5).Date
            ? counted.ToString("HH:mm", CultureInfo.InvariantCulture)
            : counted.ToString("dd-MM HH:mm", CultureInfo.InvariantCulture);
    }

    // True once the row's entry differs from what the host has recorded.
    public bool Changed
    {
        get
        {
            // A typed lot breakdown always counts as a change.
            if (!LotsTyped &&
                Parse.Decimal(Counted) == Line.Counted)
                // An unchanged quantity is still dirty while it carries an
                // entry stamp and isn't blank.
                return CountedAt.Trim().Length > 0 && Counted.Trim().Length > 0;
            return true;
        }
    }

    // Screen state for by-lot entry: the typed lot breakdown and which lots the
    // cell showed. Null while no breakdown has been typed.
    public bool CanCountByLot => Line.TracksExpiry;
    public IReadOnlyList<LotCountInput>? LotCounts { get; private set; }
    public IReadOnlyList<LotKeyInput>? ShownLots { get; private set; }
    private bool LotsTyped => LotCounts is not null;

    // Whether Line already carries a lot breakdown from an earlier by-lot save.
    public bool SavedByLot => Line.Lots is { } ls && ls.Any(l => l.BookNow > 0);

    // Single source for the cell's lots label and its popup's title, so both
    // use the same wording.
    public string? LotNote =>
        Line.TracksExpiry
            ? LotCounts switch
            {
                { } lots => $"Counted by lot: {lots.Count} lot{(lots.Count == 1 ? "" : "s")} (not saved yet)",
                _ when SavedByLot => $"Counted by lot: {Line.Lots!.Count(l => l.BookNow > 0)} lot(s)",
                _ when Line.Lots is { Count: > 0 } l => $"{l.Count} lot{(l.Count == 1 ? "" : "s")} on record",
                _ => "Tracks expiry: no lot on record",
            }
            : null;

    // By-lot entry: the typed lot breakdown becomes the count.
    // `shown` pins exactly which lots were on screen; null shown ⇒ every
    // carried lot with a positive book quantity.
    public void SetLotCounts(
        IReadOnlyList<LotCountInput> lots, IReadOnlyList<LotKeyInput>? shown = null)
    {
        _fromLots = true;
        try
        {
            LotCounts = lots;
            // Index-safe: ShownLots[i] is the screen cell's lot, nothing else.
            ShownLots = shown ?? (Line.Lots ?? [])
                .Where(l => l.BookNow > 0)
                .Select(l => new LotKeyInput(l.ExpiryDate, l.BatchNo))
                .ToList();
            Counted = lots.Sum(l => l.Counted).ToString("0.###", CultureInfo.InvariantCulture);
        }
        finally { _fromLots = false; }
        OnPropertyChanged(nameof(LotNote));
        OnPropertyChanged(nameof(Changed));
    }

    // Typing a quantity by hand drops a lot breakdown entered before.
    partial void OnCountedChanged(string value)
    {
        if (!_fromLots && LotCounts is not null)
        {
            LotCounts = null;
            OnPropertyChanged(nameof(LotNote));
        }
        OnPropertyChanged(nameof(Changed));
    }

    // The save for this row: the typed quantity, its count time, and the lot
    // breakdown when one was typed. A null quantity clears the line and carries
    // nothing else.
    public StockCountEntry Entry(decimal? counted, DateTime? countedAtUtc = null) =>
        new(Line.ProductId, counted,
            counted is null || LotCounts is null ? null : LotCounts,
            counted is null ? null : countedAtUtc,
            counted is null || LotCounts is null ? null : ShownLots);

    // The row's lots carrying the given flag — empty when none do.
    public IEnumerable<StockCountLotDto> LotsFlagged(string flag) =>
        Line.Lots?.Where(l => l.Flag == flag) ?? [];

    // The variance on the line: positive over (more than expected), negative
    // short. Empty while the line has no variance.
    public string VarianceText =>
        Line.Variance is { } v ? (v == 0 ? "0" : (v > 0 ? "+" : "−") + Math.Abs(v).ToString("0.###", CultureInfo.InvariantCulture)) : string.Empty;

    public string VarianceTone =>
        Line.Variance is { } v ? (v < 0 ? "danger" : v > 0 ? "success" : "muted") : "muted";
}
