using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One product being bought on the new purchase form (WL-206).</summary>
public sealed partial class PurchaseLineRow : ObservableObject
{
    private readonly Action _changed;

    public PurchaseLineRow(ProductSummaryDto product, Action changed)
    {
        Product = product;
        Units = product.Units.Where(u => u.IsPurchasable).ToList();

        // Goods that did not come as loose pieces, but as cases, strips or deals, are received
        // in the unit they came in: the unit other than the retail base unit (WL-216). The base
        // unit is still here, because a supplier also ships loose pieces.
        _unit = Units.FirstOrDefault(u => !u.IsBase) ?? Units[0];

        _changed = changed;
    }

    public ProductSummaryDto Product { get; }

    public IReadOnlyList<UnitDto> Units { get; }

    /// <summary>The supplier's order line this row receives; <c>null</c> on a shelf purchase.</summary>
    public Guid? PurchaseOrderLineId { get; init; }

    /// <summary>The order in words, for the head of a supplier's group.</summary>
    public string? OrderLabel { get; init; }

    [ObservableProperty] private UnitDto _unit;

    [ObservableProperty] private string _qty = "1";

    [ObservableProperty] private string _free = string.Empty;

    [ObservableProperty] private string _unitCost = string.Empty;

    [ObservableProperty] private string _discount = string.Empty;

    /// <summary>Whether the product carries expiry dates at all; drives whether the date is asked for.</summary>
    [ObservableProperty] private bool _tracksExpiry;

    [ObservableProperty]
    private string _expiryDate = string.Empty;

    /// <summary>The batch number printed on the parcel, if it has one (WL-217).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Batch), nameof(LotNote))]
    private string? _batchNo = string.Empty;

    /// <summary>
    /// Why the expiry was refused, and what to do about it; <c>null</c> when it is fine (WL-223).
    /// </summary>
    [ObservableProperty] private string? _expiryError;

    /// <summary>The same refusal, in full, for the tip.</summary>
    [ObservableProperty] private string? _expiryErrorDetail;

    /// <summary>Sent once, when the expiry is the first thing wrong: the cashier is sent to type it.</summary>
    [ObservableProperty] private bool _focusExpiry;

    /// <summary>
    /// The lots of this line — one per expiry, each with its own batch (WL-236) — or <c>null</c>
    /// when a batch number or a single expiry is all the line carries.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(HasLots), nameof(OneLot), nameof(LotsText), nameof(LotNote), nameof(LotsTip))]
    private IReadOnlyList<LotInput>? _lots;

    /// <summary>The date, as the system reads it — days first (WL-214, WL-223).</summary>
    public DateOnly? Expiry => Parse.Date(ExpiryDate);

    /// <summary>What to say under the cost when the product carries dates: the batch number, or how many lots.</summary>
    public string? LotNote => !TracksExpiry
        ? null
        : !HasLots ? Batch is { } b ? $"batch {b}" : null : $"{Lots!.Count} lots";

    /// <summary>The lots, one per line, for the tip on that note.</summary>
    public string LotsTip => !HasLots
        ? "Batch number, or goods with several expiry dates"
        : LotSplitDialogViewModel.Words(Lots!, Product.BaseUnitCode);

    public bool HasLots => Lots is { Count: > 1 };

    /// <summary>The product carries its dates one per parcel, as the cashier typed them.</summary>
    public bool OneLot => TracksExpiry && !HasLots;

    public string LotsText => Lots is { Count: > 1 } l ? $"{l.Count} lots" : "Lots";

    /// <summary>
    /// The check of WL-223: a date that is wrong is caught where it is typed.
    ///
    /// The answer is one of:
    /// <list type="bullet">
    /// <item><description><c>null</c> — a date the system accepts, or nothing typed for a product that carries no dates.</description></item>
    /// <item><description><c>"Needed"</c> — nothing typed for a product that carries expiry dates.</description></item>
    /// <item><description><c>"Date?"</c> — something that does not read as a date, day first.</description></item>
    /// <item><description><c>"Expired"</c> — a date that is before today: a parcel that has gone off.</description></item>
    /// </list>
    /// A pure function of its arguments, so it is answered without opening a window.
    /// </summary>
    public static (string Error, string Detail)? ExpiryProblem(bool tracksExpiry, string? typed, DateOnly today, string item)
    {
        var text = (typed ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return tracksExpiry
                ? ("Needed", $"Enter the expiry date printed on {item}, as 31-12-2026.")
                : null;
        }

        if (Parse.Date(text) is not { } date)
        {
            return ("Date?", $"Write the expiry date of {item} day first, as 31-12-2026.");
        }

        return date < today
            ? ("Expired", $"{item} expired on {date:dd-MM-yyyy}: expired goods are not received into stock.")
            : null;
    }

    public string DisplayTitle => Product.Variant is null ? Product.Title : $"{Product.Title} ({Product.Variant})";

    public decimal Net => Math.Max(0,
        Math.Round((Parse.Decimal(Qty) ?? 0) * (Parse.Decimal(UnitCost) ?? 0), 2, MidpointRounding.AwayFromZero)
        - (Parse.Decimal(Discount) ?? 0));

    public decimal BasePieces => ((Parse.Decimal(Qty) ?? 0) + (Parse.Decimal(Free) ?? 0)) * Unit.Factor;

    /// <summary>The batch number the form posts: <c>null</c> leaves the field off the request (WL-217).</summary>
    public string? Batch => string.IsNullOrWhiteSpace(BatchNo) ? null : BatchNo.Trim();

    /// <summary>
    /// The lots the form posts, only for a product that carries dates and has more than one lot;
    /// otherwise the batch number is sent on its own (WL-236).
    /// </summary>
    public IReadOnlyList<LotInput>? LotsToSend => TracksExpiry && HasLots ? Lots : null;

    /// <summary>
    /// Names why the date is wrong and asks for it again, with the cursor on the box, in its
    /// own words.
    /// </summary>
    public void AskForExpiry(string? error = null, string? detail = null)
    {
        ExpiryError = error;
        ExpiryErrorDetail = detail ?? error;

        FocusExpiry = false;
        FocusExpiry = true;
    }

    partial void OnUnitChanged(UnitDto value) => Changed();
    partial void OnQtyChanged(string value) => Changed();
    partial void OnFreeChanged(string value) => Changed();
    partial void OnUnitCostChanged(string value) => Changed();
    partial void OnDiscountChanged(string value) => Changed();

    partial void OnTracksExpiryChanged(bool value)
    {
        OnPropertyChanged(nameof(OneLot));
        OnPropertyChanged(nameof(LotNote));
        _changed();
    }

    partial void OnExpiryDateChanged(string value)
    {
        // Whatever was wrong with the date, it is something else now.
        ExpiryError = null;
        ExpiryErrorDetail = null;
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(Net));
        OnPropertyChanged(nameof(BasePieces));
        _changed();
    }
}
