/*
 * Checks domain rules for unit conversion, line totals, price resolution and scale labels against
 * exact expected numbers. Two helpers build requests for one product whose base unit is a single
 * piece, and the tests then vary those requests with `with` to add quantity breaks, promotions or
 * contract prices. Failures are matched on DomainException codes.
 */
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Scales;
using Xunit;

namespace PriveLio.Tests;

public class DomainTests
{
    /// <summary>
    /// A fixed day keeps the effective-from checks stable from one run to the next.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 5, 10);
    private static readonly Guid ProductId = Guid.NewGuid();
    private static readonly ProductUnit Piece = new() { Id = Guid.NewGuid(), ProductId = ProductId, Code = "PC", Name = "Piece", FactorToBase = 1, IsBase = true };
    private static readonly ProductUnit Dozen = new() { Id = Guid.NewGuid(), ProductId = ProductId, Code = "DZ", Name = "Dozen", FactorToBase = 12 };

    private static ProductPrice Price(ProductUnit unit, PriceTier tier, decimal price) =>
        new() { Id = Guid.NewGuid(), ProductId = ProductId, ProductUnitId = unit.Id, Tier = tier, Price = price, EffectiveFrom = Today.AddDays(-30) };

    /// <summary>
    /// Every request uses Piece as the base unit, Today and the Retail tier.
    /// </summary>
    private static PriceRequest Request(ProductUnit unit, decimal qty, params ProductPrice[] prices) =>
        new(unit, Piece, Today, PriceTier.Retail, prices, []) { Qty = qty };

    [Fact]
    public void A_pack_converts_to_base_units_and_a_loose_part_of_a_whole_item_is_refused()
    {
        // 2.5 × 12 = 30 pieces. Half a piece is refused because fractional base quantities are
        // turned off.
        Assert.Equal(30m, UnitConversion.ToBase(2.5m, Dozen, allowFractionalBase: false));
        var e = Assert.Throws<DomainException>(() => UnitConversion.ToBase(0.5m, Piece, allowFractionalBase: false));
        Assert.Equal("uom.fractional_base", e.Code);
    }

    [Fact]
    public void A_line_takes_its_discount_then_its_tax_and_a_tax_inclusive_price_gives_the_tax_back_out()
    {
        // Gross is 3 × 100 = 300, 10% off is 30, net is 270, 17% tax on 270 is 45.90, and the
        // total is 315.90.
        var plain = LineCalculator.Calculate(3, 100m, new LineDiscount(10, null), taxRatePercent: 17);
        Assert.Equal((300m, 30m, 270m, 45.90m, 315.90m), (plain.Gross, plain.Discount, plain.Net, plain.Tax, plain.Total));

        // 117 / 1.17 gives 100 net and 17 tax, so the total stays 117.
        var inclusive = LineCalculator.Calculate(1, 117m, LineDiscount.None, taxRatePercent: 17, pricesIncludeTax: true);
        Assert.Equal((100m, 17m, 117m), (inclusive.Net, inclusive.Tax, inclusive.Total));

        // A fixed discount of 11 is more than the line's 10.
        var e = Assert.Throws<DomainException>(() => LineCalculator.Calculate(1, 10m, new LineDiscount(null, 11m)));
        Assert.Equal("discount.exceeds_line", e.Code);
    }

    [Fact]
    public void A_pack_without_a_price_is_priced_from_the_base_unit_and_a_cheaper_quantity_break_wins()
    {
        // Dozen has no price of its own, so 12 × the piece price of 10 gives 120.
        var derived = PriceResolver.Resolve(Request(Dozen, 1, Price(Piece, PriceTier.Retail, 10m)));
        Assert.Equal((120m, PriceSource.DerivedFromBaseUnit), (derived.UnitPrice, derived.Source));

        var qtyBreak = new QuantityBreak { ProductId = ProductId, ProductUnitId = Piece.Id, MinQty = 10, Price = 9m, EffectiveFrom = Today.AddDays(-1) };
        var request = Request(Piece, 12, Price(Piece, PriceTier.Retail, 10m)) with { QuantityBreaks = [qtyBreak] };
        // Twelve pieces reach MinQty 10, so 9 replaces 10. At nine pieces the list price returns.
        Assert.Equal((9m, PriceSource.QuantityBreak), (PriceResolver.Resolve(request).UnitPrice, PriceResolver.Resolve(request).Source));
        Assert.Equal(10m, PriceResolver.Resolve(request with { Qty = 9 }).UnitPrice);
    }

    [Fact]
    public void A_contract_price_beats_a_running_promotion_and_a_unit_with_no_price_is_refused()
    {
        var promotion = new Promotion { Name = "Eid", IsActive = true, Scope = PromotionScope.Everything, DiscountPercent = 50, StartsOn = Today, EndsOn = Today };
        var promoted = Request(Piece, 1, Price(Piece, PriceTier.Retail, 10m)) with { Promotions = [promotion] };
        Assert.Equal((5m, PriceSource.Promotion), (PriceResolver.Resolve(promoted).UnitPrice, PriceResolver.Resolve(promoted).Source));

        var contract = new ContractPrice { ProductUnitId = Piece.Id, Price = 8m, EffectiveFrom = Today.AddDays(-1) };
        var contracted = promoted with { ContractPrices = [contract] };
        // The contract's 8 beats the promotion's cheaper 5, so contract precedence here is not a
        // lowest-price choice.
        Assert.Equal((8m, PriceSource.CustomerContract), (PriceResolver.Resolve(contracted).UnitPrice, PriceResolver.Resolve(contracted).Source));

        // With no price list at all, the resolver throws rather than pricing the item at zero.
        var e = Assert.Throws<DomainException>(() => PriceResolver.Resolve(Request(Piece, 1)));
        Assert.Equal("price.missing", e.Code);
    }

    [Fact]
    public void A_weighed_scale_label_is_read_to_kilograms_and_a_code_with_a_wrong_check_digit_is_not_taken()
    {
        var layout = new ScaleLabelProfile("Weighed", "21", 5, 5, ScaleLabelKind.Weight, 3, ScaleWeightUnit.Kilograms, false);
        ScaleLabels.ValidateSet([layout]);
        // The code reads as 21, item 00123, and value 01250 taken at three decimals, which is
        // 1.250 kg, followed by check digit 3. In grams that is 1250.
        var label = ScaleLabels.Parse(ScaleLabels.Find([layout], "2100123012503")!, "2100123012503");
        Assert.Equal(("00123", 1.25m, 1250m), (label.ItemCode, label.WeightKg, label.QuantityIn("g")));

        Assert.Equal(BarcodeKind.Ean13, Barcodes.Classify("5901234123457"));
        Assert.Equal(BarcodeKind.BadCheckDigit, Barcodes.Classify("5901234123458"));
        // Changing only the last digit to 4 breaks the check, and the parse throws.
        Assert.Throws<DomainException>(() => ScaleLabels.Parse(layout, "2100123012504"));
    }
}
