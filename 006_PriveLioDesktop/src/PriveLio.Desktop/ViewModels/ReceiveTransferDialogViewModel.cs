using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// A line of an incoming transfer as it stands on this branch: the line as sent, and what is
/// received here — the same unit, possibly fewer of it than was sent.
/// </summary>
public sealed partial class ReceiveLineRow(IncomingLineDto line) : ObservableObject
{
    public IncomingLineDto Line { get; } = line;

    /// <summary>
    /// A variant sent on its own would come in without the item it belongs to.
    /// </summary>
    public string DisplayTitle => BidiText.Safe(Line.Variant is null ? Line.Title : $"{Line.Title} ({Line.Variant})");

    public string Sent => $"{Line.BaseQty.ToString("0.###", CultureInfo.InvariantCulture)} {Line.BaseUnitCode}";

    public string KnownText => Line.KnownHere
        ? "In this branch's catalogue"
        : "New here: added with the sender's details";

    ///<summary>
    /// What the match this line rests on is, to the person receiving it: the item they have
    /// chosen here themselves, a new item, or the item the server matched the line to.
    ///</summary>
    public string MatchText
    {
        get
        {
            if (MapTo is { } mapped)
            {
                return $"Your item {mapped.Title}"
                    + (mapped.Variant is { Length: > 0 } v ? $" ({v})" : string.Empty)
                    + $" · {mapped.Sku} (chosen here)";
            }
            if (AddAsNew) return "A new item here";
            var stated = Line.Match switch
            {
                null => KnownText,
                "choose" => "Choose: several items here carry its barcode",
                "new" => "A new item here",
                _ => $"Your item {Line.MatchTitle ?? Line.Title}",
            };
            return stated;
        }
    }

    public string MatchTone => NeedsChoice ? "warning"
        : MapTo is not null || (Line.Match is "same_item" or "barcode" or "mapped") && !AddAsNew ? "success"
        : "info";

    /// <summary>
    /// The whole of what a match rests on, in words that stand on their own, since this is what
    /// is read when the row is asked about. The codes themselves are not on the screen.
    /// </summary>
    public string? MatchNote => MapTo is not null
        ? "Counted in as your item; the next transfer of it from that branch is counted in the same way."
        : AddAsNew ? "Added here with the sending branch's details."
        : Line.MatchNote;

    /// <summary>
    /// Two of this branch's items carry the barcode, and nothing in the transfer says which is
    /// meant: this is a question of a count that cannot be taken until it is answered.
    /// </summary>
    public bool NeedsChoice => Line.Match == "choose" && MapTo is null && !AddAsNew;

    public bool CanMap => Line.Match is not (null or "same_item");

    public bool CanAddAsNew => Line.Match is "barcode" or "choose" or "mapped";

    /// <summary>
    /// The sending branch asked for the goods to be counted in, and did not say on what dates:
    /// those are to be read from the packs.
    /// </summary>
    public bool AsksForDates => Line.TracksExpiryHere && (Line.Lots is null or { Count: 0 });

    public bool ShowsLots => Line.TracksExpiryHere;

    /// <summary>
    /// How these goods will come to be counted — how many bits of them, and on what dates — in
    /// words, where the sending branch said, and where the person receiving it will count the
    /// packs himself.
    /// </summary>
    public string? LotsText
    {
        get
        {
            if (!Line.TracksExpiryHere) return null;
            if (Line.Lots is { Count: > 0 } sent) return sent.Count == 1 ? Day(sent[0].ExpiryDate) : $"{sent.Count} lots";
            if (Lots is { Count: > 0 } counted) return counted.Count == 1 ? Day(counted[0].ExpiryDate) : $"{counted.Count} lots";
            return "Enter dates";
        }
    }

    public string? LotsTip
    {
        get
        {
            if (Line.Lots is { Count: > 0 } sent) return "Dates from the sending branch: " + LotSplitDialogViewModel.Words(sent.Select(l => new LotInput(l.ExpiryDate, l.BatchNo, l.Qty)).ToList(), Line.BaseUnitCode);
            if (Lots is { Count: > 0 } counted) return LotSplitDialogViewModel.Words(counted, Line.BaseUnitCode);
            return "The sending branch did not send expiry dates: enter the dates on the packs, or leave them and the goods are kept with no date.";
        }
    }

    private static string Day(DateOnly? d) => d is { } day ? day.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : "No date";

    // The choice to be counted in as a different item than the sending branch named (several items
    // here carry the barcode), to be counted in as a new one, and the bits of it with their dates.
    // Each change to the first two works out what the line will be said to count as.

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MatchText), nameof(MatchTone), nameof(NeedsChoice), nameof(MatchNote))]
    private ProductSummaryDto? _mapTo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MatchText), nameof(MatchTone), nameof(NeedsChoice), nameof(MatchNote))]
    private bool _addAsNew;

    // The quantity received, as typed; it starts at the quantity sent.
    [ObservableProperty]
    private string _received = line.BaseQty.ToString("0.###", CultureInfo.InvariantCulture);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LotsText), nameof(LotsTip))]
    private IReadOnlyList<LotInput>? _lots;
}
