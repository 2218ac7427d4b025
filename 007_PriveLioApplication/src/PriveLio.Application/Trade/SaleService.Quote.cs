/*
 * Previews a sale without numbering or moving it, and turns a weighed or measured line into a
 * quantity in the product's base unit. QuoteAsync resolves an approval and the counter, prices the
 * lines through PriceAsync with posting checks off, and builds bill totals with BillCalculator,
 * the day's POS fee and the shop's cash rounding. MeasuredInputAsync checks a measure input first
 * and then works out the quantity from a scale label, a rupee amount or a scale reading.
 */
using System.Text.Json;
using PriveLio.Application.Identity;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Sales side of <see cref="SaleService"/>: <c>Quote</c> (preview; no number, no movement).
/// </summary>
public sealed partial class SaleService
{
    /// <summary>
    /// The checks run in order: the source first, then whether the product can be sold loose, then
    /// the base unit. An unrecognised source is therefore reported as a field error before any
    /// product rule is checked.
    /// </summary>
    private async Task<SaleLineInput> MeasuredInputAsync(Actor actor, SaleLineInput input, LineMeasureInput measure, Product product,
        ProductUnit unit, Func<decimal, ResolvedPrice> resolve, HashSet<string> labelsOnBill, List<string> warnings, CancellationToken ct)
    {
        // A null source becomes an empty string and is tested against the same list. Trimming and
        // lower-casing let " Label " match "label".
        var source = measure.Source?.Trim().ToLowerInvariant() ?? string.Empty;
        if (!MeasureSources.All.Contains(source))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["measure.source"] = $"'{measure.Source}' is not {string.Join(", ", MeasureSources.All)}." });
        if (!product.AllowFractionalBase)
            throw new DomainException("measure.not_loose", $"'{product.DisplayName}' is not sold loose: sell it by the piece or pack.",
                new Dictionary<string, object?> { ["productId"] = product.Id });
        // The unit must be the base unit, so the quantity worked out below needs no conversion
        // factor.
        if (!unit.IsBase)
            throw new DomainException("measure.base_unit", $"A weighed or measured quantity of '{product.DisplayName}' is in its base unit ({product.BaseUnit.Code}).",
                new Dictionary<string, object?> { ["productId"] = product.Id });

        switch (source)
        {
            case "label":
                var scannedBarcode = measure.Raw?.Trim() ?? string.Empty;
                if (await scaleLabels.ReadAsync(actor, scannedBarcode, ct) is not { } scanned)
                    throw new DomainException("measure.not_a_label", $"{scannedBarcode} is not a label of the shop's scale layouts (Settings › Scales).", new Dictionary<string, object?> { ["barcode"] = scannedBarcode });
                var (label, labelProduct) = scanned;
                // A label with no product also fails here, because a null Id never equals the
                // product's.
                if (labelProduct?.Id != product.Id)
                    throw new DomainException("measure.label_item", $"Label {scannedBarcode} is not for '{product.DisplayName}'. Scan it again.", new Dictionary<string, object?> { ["barcode"] = scannedBarcode, ["productId"] = product.Id });
                // HashSet.Add returns false for a repeat, so a second scan of the same barcode on
                // this bill only adds a warning code.
                if (!labelsOnBill.Add(scannedBarcode)) warnings.Add("label_scanned_twice");   // a warning, not a block: the tiller may mean two lots
                return input with { Qty = label.QuantityIn(unit.Code) };
            case "amount":
                // The amount is refused unless it is above zero and Money.Round leaves it
                // unchanged.
                if (measure.Amount is not { } bought || bought <= 0 || Money.Round(bought) != bought)
                    throw new DomainException("measure.bad_amount", "Enter the amount in rupees, above 0 and with at most 2 decimals.",
                        new Dictionary<string, object?> { ["productId"] = product.Id });
                // This is a first estimate, made at the price for one unit.
                var qtyInUnit = QuantityFor(bought, resolve(1m).UnitPrice);
                // If that estimate falls past a tier break, this price differs from the one-unit
                // price.
                var unitPrice = resolve(qtyInUnit).UnitPrice;   // may jump a tier break
                // The quantity is derived again from the price at the estimate. It is done only
                // once, so the new quantity is not priced a third time.
                qtyInUnit = QuantityFor(bought, unitPrice);
                // A small amount can yield a quantity that is zero or below, and that is refused
                // rather than billed as nothing.
                if (qtyInUnit <= 0) throw new DomainException("measure.amount_too_small", $"Rs {Money.Format(bought)} buys less than {Qty.Format(0.001m)} {unit.Code} of '{product.DisplayName}'.", new Dictionary<string, object?> { ["productId"] = product.Id });
                return input with { Qty = qtyInUnit };
            case "scale":    // the same product can sit on two scales; the weight says which one it came from
                if (string.IsNullOrWhiteSpace(measure.Device))
                    throw new DomainException("measure.device_required", "A weight read from a scale says which scale it came from.",
                        new Dictionary<string, object?> { ["productId"] = product.Id });
                // For a scale reading only the device name is required; the quantity the request
                // sent is kept as it is.
                return input;
            default:
                // Any other listed source leaves the input unchanged.
                return input;
        }
    }

    public async Task<QuoteResponse> QuoteAsync(Actor actor, QuoteRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");

        // A manager's approval for THIS line set, when one is given, prices the quote as the approver.
        var approval = await approvals.PreviewUseAsync(actor, r.ApprovalId, "sale",
            ApprovalSubjects.Sale(r.CustomerId, r.PriceTier, r.Lines), ct);

        // A counter, when the cashier is logged in to one. A counter on another branch, or an inactive one, is ignored.
        Counter? counter = r.CounterId is { } cid
            ? await db.Counters.AsNoTracking().SingleOrDefaultAsync(c => c.Id == cid
                && c.BranchId == actor.BranchId && c.IsActive, ct)
            : null;

        // With an approval, its actor does the pricing. Passing forPosting false skips
        // PriceAsync's wholesale-customer and wrong-item refusals, which only block posting.
        var (lines, _, requested, applied, nonBindingOverride) = await PriceAsync(approval?.Actor ?? actor, r.CustomerId, r.PriceTier, r.Lines,
            forPosting: false, ct, counter, approval: approval);
        // Where an amount has a tax-inclusive gross or discount, the quote shows that figure
        // instead of the plain one.
        var responseLines = lines.Select(l => new QuoteLineDto(
            l.Product.Id, l.Unit.Id, l.Product.Sku, l.Product.DisplayName, l.Unit.Code, l.Unit.Name, l.Unit.FactorToBase,
            l.Input.Qty, l.BaseQty, l.Price.UnitPrice, Snake(l.Price.Source), l.Amounts.GrossIncludingTax ?? l.Amounts.Gross,
            l.Amounts.DiscountIncludingTax ?? l.Amounts.Discount, l.Amounts.Net, l.Amounts.Tax, l.Amounts.Total,
            l.AvailableBase, l.Warnings, l.Price.Note, l.Amounts.TaxRate)).ToList();

        var cashRounding = await db.StoreSettings.AsNoTracking().Select(s => s.CashRounding).SingleAsync(ct);
        // The POS fee is looked up for the business date of the current clock time.
        var bill = BillCalculator.Calculate(lines.Select(l => l.Amounts), await fiscal.PosFeeAsync(actor.TenantId, clock.BusinessDate(clock.UtcNow), ct), cashRounding);

        // When the fifth flag from PriceAsync is set, gross and discount are summed from the lines
        // rather than taken from the bill calculation; tax and the rest always come from the bill.
        return new QuoteResponse(responseLines,
            nonBindingOverride ? lines.Sum(l => l.Amounts.GrossIncludingTax ?? l.Amounts.Gross) : bill.Gross,
            nonBindingOverride ? lines.Sum(l => l.Amounts.DiscountIncludingTax ?? l.Amounts.Discount) : bill.Discount,
            bill.Tax, bill.Total, bill.PosFee,
            bill.Rounding, (PriceTierDto)requested, (PriceTierDto)applied, nonBindingOverride);
    }
}
