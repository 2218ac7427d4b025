using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One basket line on the POS, with the unit it sells in (the item's own
/// units, not a fixed roll-up).
/// </summary>
/// <remarks>
/// Price and stock come back from the server's quote, which also carries
/// <b>Warning</b> flags the cashier must see — below-cost above all. Until
/// the first quote the line shows the unit's retail price.
/// </remarks>
public sealed partial class CartLineViewModel : ObservableObject
{
    private readonly System.Action _changed;
    private bool _fromQuote;
    private bool _amountPriced;

    [ObservableProperty]
    private UnitDto _unit;

    [ObservableProperty]
    private decimal _qty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLabel))]
    [NotifyPropertyChangedFor(nameof(IsMeasured))]
    [NotifyPropertyChangedFor(nameof(CanEditQty))]
    [NotifyPropertyChangedFor(nameof(CanEditUnit))]
    [NotifyPropertyChangedFor(nameof(CanSellByAmount))]
    [NotifyPropertyChangedFor(nameof(AwaitingWeight))]
    [NotifyPropertyChangedFor(nameof(MeasureText))]
    private LineMeasureInput? _measure;

    [ObservableProperty]
    private string? _weighHint;

    public CartLineViewModel(
        System.Guid productId, string sku, string title, string? variant,
        IReadOnlyList<UnitDto> units, UnitDto unit, decimal qty,
        System.Action changed, bool loose = false, LineMeasureInput? measure = null)
    {
        ProductId = productId;
        Sku = sku;
        Title = title;
        Variant = variant;
        Loose = loose;
        Units = units.Where(u => u.IsSellable).ToList();
        _unit = Units.FirstOrDefault(u => u.Id == unit.Id) ?? unit;
        _qty = qty;
        _measure = measure;
        _changed = changed;
        _unitPrice = _unit.RetailPrice ?? 0m;
        _total = System.Math.Round(_unitPrice * qty, 2, System.MidpointRounding.AwayFromZero);
    }

    public System.Guid ProductId { get; }

    public string Sku { get; }

    public string Title { get; }

    public string? Variant { get; }

    /// <summary>The item's Urdu name, when it has one.</summary>
    public string? UrduName { get; init; }

    /// <summary>The units this item is sold in (only the sellable ones).</summary>
    public IReadOnlyList<UnitDto> Units { get; }

    /// <summary>
    /// An item sold loose: weighable on its base unit.
    /// </summary>
    public bool Loose { get; }

    /// <summary>
    /// Set by the cart so a typed quantity goes through it; when unset the
    /// line applies the quantity itself.
    /// </summary>
    public System.Action<CartLineViewModel, decimal>? QtyTyped { get; set; }

    /// <summary>
    /// The quantity the cashier types: handed to <see cref="QtyTyped"/> when
    /// set, otherwise applied to this line.
    /// </summary>
    public decimal TypedQty
    {
        get => Qty;
        set
        {
            if (QtyTyped is not null)
            {
                QtyTyped(this, value);
            }
            else
            {
                ApplyTyped(value, null);
            }

            OnPropertyChanged(nameof(TypedQty));
        }
    }

    /// <summary>A loose item on its base unit.</summary>
    public bool IsLooseBase => Loose && Unit.IsBase;

    /// <summary>A weighable line on kg or g.</summary>
    public bool CanTakeWeight =>
        IsLooseBase && Unit.Code.ToUpperInvariant() is "KG" or "G";

    /// <summary>A weighable line that nothing has measured yet.</summary>
    public bool AwaitingWeight => Measure is null && CanTakeWeight;

    // ---- Measured lines ----

    /// <summary>The quantity came from a scale label.</summary>
    public bool IsLabel => Measure?.Source == "label";

    /// <summary>Measured by the scale, a label or an amount.</summary>
    public bool IsMeasured
        => Measure?.Source is "scale" or "label" or "amount";

    /// <summary>Only a label fixes the quantity.</summary>
    public bool CanEditQty => !IsLabel;

    /// <summary>The quantity's unit is locked once any measurement set it.</summary>
    public bool CanEditUnit => !IsMeasured;

    /// <summary>A loose line not taken from a label may be sold by amount.</summary>
    public bool CanSellByAmount => Loose && !IsLabel;

    /// <summary>The notice shown under a measured line: the amount asked for,
    /// the label token, the scale used or the reason for a typed weight.</summary>
    public string? MeasureText
        => Measure?.Source switch
        {
            "amount" when Measure.Amount is { } amount => !_amountPriced
                ? "Rs " + Money(amount) + " worth: the weight is worked out when the bill is priced"
                : $"{Qty.ToString("0.###", CultureInfo.InvariantCulture)} {UnitWord} for Rs {Money(amount)} → Rs {Total.ToString("#,##0.00", CultureInfo.InvariantCulture)}",
            "label" when Measure.Raw is { } raw => "Scale label " + raw,
            "scale" when Measure.Device == "SIMULATOR" =>
                "Weighed on the SIMULATOR (training, not a real scale)",
            "scale" => "Weighed on the scale (" + Measure.Device + ")",
            "manual" when Measure.Reason is { Length: > 0 } reason =>
                "Typed weight: " + reason,
            _ => null
        };

    /// <summary>The quantity's unit as prose for the measured-line notice.</summary>
    private string UnitWord =>
        Unit.Code.ToUpperInvariant() is "KG" or "G" ? Unit.Code.ToLowerInvariant() : Unit.Code;

    /// <summary>A weight in the quantity's own unit (g on a g-based
    /// item): the scale always speaks kg.</summary>
    public decimal WeightToQty(decimal kg) =>
        Unit.Code.ToUpperInvariant() == "G" ? kg * 1000m : kg;

    /// <summary>A typed quantity: a loose base line records it as a manual
    /// measurement; a label line ignores it.</summary>
    public void ApplyTyped(decimal qty, string? reason = null)
    {
        if (qty <= 0 || IsLabel)
        {
            return;
        }

        Measure = IsLooseBase
            ? new LineMeasureInput(
                "manual", Reason: string.IsNullOrWhiteSpace(reason) ? null : reason.Trim())
            : null;
        Qty = qty;
    }

    /// <summary>A weight (or an amount sold as quantity): the measurement
    /// rides along.</summary>
    public void ApplyMeasured(decimal qty, LineMeasureInput measure)
    {
        Measure = measure;
        Qty = qty;
    }

    /// <summary>"Rs 1000 worth" — sold on the base unit.</summary>
    public void SetAmount(decimal amount)
    {
        if (!Unit.IsBase)
        {
            // An amount is sold on the base unit, so the line moves there first.
            var baseUnit = Units.FirstOrDefault(u => u.IsBase);
            if (baseUnit is not null)
            {
                Unit = baseUnit;
            }
        }

        _amountPriced = false;
        Measure = new LineMeasureInput("amount", Amount: amount);
    }

    /// <summary>
    /// A second basket row of the same item with its own quantity and
    /// measurement. Loose-ness, the units list and the keypad wiring all
    /// carry over to the new row.
    /// </summary>
    public CartLineViewModel Another(decimal qty, LineMeasureInput measure, System.Action changed) =>
        new(ProductId, Sku, Title, Variant, Units, Unit, qty, changed, Loose, measure)
        {
            QtyTyped = QtyTyped,
            UrduName = UrduName,
        };

    public void ApplyQuote(QuoteLineDto q)
    {
        UnitPrice = q.UnitPrice;
        PriceSource = q.PriceSource;
        PriceNote = q.PriceNote;
        Discount = q.Discount;
        Total = q.Total;
        Available = q.AvailableBase;
        Warning = WarningText(q);
        // The quote's sign that there is no wholesale tier and the line was
        // priced at retail.
        NoWholesalePrice = q.Warnings.Contains(NoWholesalePriceWarning);

        if (Measure?.Source is "amount" or "label")
        {
            // Only an amount line's notice reads the priced quantity.
            _amountPriced = Measure.Source == "amount";

            // Take the quantity the server priced without re-quoting.
            _fromQuote = true;
            try { Qty = q.Qty; } finally { _fromQuote = false; }

            OnPropertyChanged(nameof(MeasureText));
        }
    }

    /// <summary>The warning chips the cashier must see — strings from the server.</summary>
    public static string? WarningText(QuoteLineDto q)
    {
        var flags = new List<string>();

        if (q.Warnings.Contains("insufficient_stock"))
        {
            flags.Add($"Only {q.AvailableBase:#,##0.###} in stock");
        }

        if (q.Warnings.Contains("below_cost"))
        {
            flags.Add("Below cost");
        }

        if (q.Warnings.Contains("discontinued"))
        {
            flags.Add("Discontinued");
        }

        // The same label scanned twice is allowed but flagged on the till.
        if (q.Warnings.Contains("label_scanned_twice"))
        {
            flags.Add("Same label scanned twice — check it is two packs");
        }

        return flags.Count == 0 ? null : string.Join(" · ", flags);
    }

    /// <summary>
    /// Money with thousands separators and up to two decimals.
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("#,##0.##", CultureInfo.InvariantCulture);

    /// <summary>Set before the final Sale is sent on a below-cost line.</summary>
    public string? BelowCostReason { get; set; }

    /// <summary>Title line for the cart: the item, with its variant.</summary>
    public string DisplayTitle =>
        PriveLio.Desktop.Controls.BidiText.Safe(Variant is null ? Title : $"{Title} ({Variant})");

    // ---- Customer-specific pricing ----

    // The quote's warning code for a product with no wholesale tier.
    public const string NoWholesalePriceWarning = "no_wholesale_price";

    public const string NoWholesalePriceText = "No wholesale price: retail";

    /// <summary>
    /// Wholesale customer, product with no wholesale tier: sold at retail.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceSourceText))]
    private bool _noWholesalePrice;

    /// <summary>
    /// What priced the unit: customer_contract / tier_price /
    /// derived_from_base_unit / manual_override / standard_price.
    /// </summary>
    [ObservableProperty]
    private string _priceSource = "standard_price";

    /// <summary>The server's note on the price.</summary>
    [ObservableProperty]
    private string? _priceNote;

    /// <summary>A line discount in percent, sent only when above zero.</summary>
    [ObservableProperty]
    private decimal? _discountPercent;

    /// <summary>The unit price: the retail price until the server's quote replaces it.</summary>
    [ObservableProperty]
    private decimal _unitPrice;

    [ObservableProperty]
    private decimal _discount;

    [ObservableProperty]
    private decimal _total;

    [ObservableProperty]
    private string? _warning;

    [ObservableProperty]
    private decimal _available;

    /// <summary>The cashier's chip line: "Contract" / "Wholesale" / "Retail" /
    /// "From unit price" / "Manual" / "Price list".</summary>
    public string PriceSourceText => NoWholesalePrice
        ? "Retail"
        : PriceSource switch
        {
            "customer_contract" => "Contract",
            "tier_price" => "Wholesale",
            "derived_from_base_unit" => "From unit price",
            "manual_override" => "Manual",
            "price_list" => "Price list",
            "quantity_break" => "Qty price",
            "promotion" => "Promotion",
            "order" => "Order price",
            _ => "List"
        };

    /// <summary>
    /// The measurement that rides on the sale line — only a loose base-unit
    /// line sends one, a manual one when nothing measured it.
    /// </summary>
    public LineMeasureInput? MeasureToSend =>
        IsLooseBase ? Measure ?? new LineMeasureInput("manual") : null;

    public SaleLineInput ToInput() => new(
        ProductId,
        Unit.Id,
        Qty,
        ManualPrice: null,
        DiscountPercent: DiscountPercent is > 0 ? DiscountPercent : null,
        DiscountAmount: null,
        DiscountReason: BelowCostReason,
        Measure: MeasureToSend);

    /// <summary>The same line as an order line.</summary>
    public OrderLineInput ToOrderInput() => new(
        ProductId,
        Unit.Id,
        Qty,
        ManualPrice: null,
        DiscountPercent: DiscountPercent is > 0 ? DiscountPercent : null,
        Note: null);

    public Services.CartStore.CartLine ToSaved() => new(
        ProductId,
        Unit.Id,
        Sku,
        Title,
        Unit.Code,
        Qty,
        DiscountPercent,
        Measure,
        UnitPrice);

    partial void OnUnitChanged(UnitDto value)
    {
        OnPropertyChanged(nameof(IsLooseBase));
        OnPropertyChanged(nameof(CanTakeWeight));
        OnPropertyChanged(nameof(AwaitingWeight));
        _changed();
    }

    partial void OnQtyChanged(decimal value)
    {
        OnPropertyChanged(nameof(TypedQty));
        OnPropertyChanged(nameof(MeasureText));
        if (!_fromQuote)
        {
            _changed();
        }
    }

    partial void OnMeasureChanged(LineMeasureInput? value) => _changed();

    partial void OnDiscountPercentChanged(decimal? value) => _changed();

    partial void OnPriceSourceChanged(string value) => OnPropertyChanged(nameof(PriceSourceText));

    partial void OnTotalChanged(decimal value) => OnPropertyChanged(nameof(MeasureText));
}
