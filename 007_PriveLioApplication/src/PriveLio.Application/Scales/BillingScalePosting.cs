using System.Globalization;
using PriveLio.Application.Fiscal;
using PriveLio.Application.Licensing;
using PriveLio.Application.Operations;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Application.Trade;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Fiscal;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Scales;

/// <summary>
/// Turns a record the device read off a billing scale into the sale, or refund, it is.
///
/// A scale is a cash customer at its own counter: every record is paid in cash, posted at the
/// scale's own time and business date, into the shift the scale keeps on its counter.
///
///  - a weighed record whose own figures (weight × price) do not come to its amount is not posted;
///  - the amount PriveLio would charge and the difference from the scale's amount are kept on the record;
///  - every posting is guarded by its command, so posting it twice is posting it once;
///  - a record that cannot be posted waits (licence, unfinished restore) or goes to review with the reason.
/// </summary>
public sealed class BillingScalePosting
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly CommandGuard guard;
    private readonly Numbering numbering;
    private readonly StockLedger stock;
    private readonly JournalPoster journal;
    private readonly Outbox outbox;
    private readonly ILicenceGate licence;
    private readonly FiscalService fiscal;
    private readonly ShiftService shifts;
    private readonly IClock clock;

    public const string CommandType = "billing_scale.post";

    public BillingScalePosting(
        IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering,
        StockLedger stock, JournalPoster journal, Outbox outbox, ILicenceGate licence,
        FiscalService fiscal, ShiftService shifts, IClock clock)
    { this.db = db; this.uow = uow; this.guard = guard; this.numbering = numbering; this.stock = stock; this.journal = journal; this.outbox = outbox; this.licence = licence; this.fiscal = fiscal; this.shifts = shifts; this.clock = clock; }

    /// <summary>
    /// Post one scale record in its own write. If it cannot be posted, the record stays pending when
    /// the cause is the licence or an unfinished restore, and goes to review with the reason otherwise.
    /// </summary>
    public async Task<string> PostAsync(Guid recordId, CancellationToken ct)
    {
        try
        {
            return await uow.WriteAsync(() => PostInsideAsync(recordId, ct), ct);
        }
        catch (DomainException e)
        {
            var waits = e.Code.StartsWith("licence.", StringComparison.Ordinal) || e.Code == "restore.finish_required";
            return await uow.WriteAsync(async () =>
            {
                var record = await db.BillingScaleRecords.SingleAsync(x => x.Id == recordId, ct);
                if (record.Status == "pending" || record.Status == "review")
                {
                    record.Status = waits ? "pending" : "review";
                    record.Problem = Short(e.Message, 600);
                    record.Attempts++;
                    record.LastAttemptAtUtc = clock.UtcNow;
                }
                return record.Status;
            }, ct);
        }
        finally
        {
            stock.At = null;
            journal.At = null;
        }
    }

    private async Task<string> PostInsideAsync(Guid recordId, CancellationToken ct)
    {
        var record = await db.BillingScaleRecords.SingleAsync(x => x.Id == recordId, ct);
        if (record.Status != "pending" && record.Status != "review") return record.Status;
        var scale = await db.BillingScales.SingleAsync(x => x.Id == record.ScaleId, ct);
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var actor = ActorOf(scale, settings);

        var requestHash = RequestHash.OfText($"{record.ScaleId}|{record.Epoch}|{record.RecordNo}|{record.Kind}|{record.Body}");
        if (await guard.ExistingResultAsync(record.Id, CommandType, requestHash, ct) is { } posted)
        {
            record.Status = "posted"; record.DocumentId = posted;
            return record.Status;
        }

        await licence.EnsureCanPostAsync("sales", ct);

        // Figures that do not work out are not posted at all: the record itself is proof that the
        // scale's configuration, or the way it was read, is wrong
        var agreed = FiguresAgree(scale, record, out var workedOut);
        if (!agreed) throw new DomainException("billing_scale.figures_disagree",
            string.Create(CultureInfo.InvariantCulture, $"Record {record.RecordNo}'s figures do not agree: {Math.Abs(record.WeightRaw) * BillingScaleCatalog.GramsPerUnit(scale.WeightUnit) / 1000m:0.000} kg × Rs {record.UnitPrice:#,##0.00} a kg is Rs {workedOut:#,##0.00}, but the scale's amount is Rs {Math.Abs(record.AmountBeforeDiscount):#,##0.00}. ")
            + "The record was not read right (the scale's units or its record layout): check with Read one record to check and tell Fenrelia support. Set it aside, or post it again once that is fixed.");

        var product = await ProductOfAsync(scale, record, ct);
        var baseUnit = product.BaseUnit;
        var qty = QuantityOf(scale, record, product, baseUnit);
        var counter = await db.Counters.AsNoTracking().SingleOrDefaultAsync(c => c.Id == scale.CounterId && c.BranchId == settings.BranchId, ct)
            ?? throw new DomainException("billing_scale.counter", "The scale's counter is not in this branch any more: choose its counter in Settings › Scales.");
        if (!counter.IsActive) throw new DomainException("billing_scale.counter_inactive",
            $"The scale's counter {counter.Name} is switched off: switch it on, or choose another counter for the scale.");
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == settings.BranchId, ct);

        var isReturn = record.Kind == "return";
        var total = Math.Abs(record.Amount);
        var beforeDiscount = Math.Abs(record.AmountBeforeDiscount);
        var discount = beforeDiscount >= total ? beforeDiscount - total : 0m;
        if (total <= 0m && !isReturn)
            throw new DomainException("billing_scale.zero_amount",
                $"Record {record.RecordNo} has an amount of Rs 0: nothing was paid. Check it on the scale, then post it or set it aside.");

        // What PriveLio itself would charge is kept beside the scale's amount; it never changes what was paid
        var priveLioAmount = PriveLioAmount(product, baseUnit, qty, record.BusinessDate, settings.PricesIncludeTax);
        record.PriveLioAmount = priveLioAmount;
        var priveLioPerKg = record.WeighMode == 0
            ? BillingScaleCatalog.PriceOnScale(settings, product, baseUnit, 0, record.BusinessDate)
            : null;
        record.PriceDifference = PriceDifference(record, priveLioPerKg, Math.Max(beforeDiscount, total), priveLioAmount);
        record.ProductId = product.Id;
        record.QtyBase = isReturn ? -qty : qty;
        record.UnitCode = baseUnit.Code;

        // The shared services post at the record's own time, not now
        stock.At = record.SoldAtUtc; journal.At = record.SoldAtUtc;
        var shift = await ShiftForAsync(actor, scale, counter, record, ct);

        var amounts = Split(total, discount, product.TaxRate);
        var (documentId, number) = isReturn
            ? await ReturnAsync(actor, scale, record, product, baseUnit, qty, amounts, branch, counter, shift, settings, ct)
            : await SaleAsync(actor, scale, record, product, baseUnit, qty, amounts, branch, counter, shift, settings, requestHash, ct);
        guard.Record(actor, record.Id, CommandType, requestHash, isReturn ? "sale_return" : "sale", documentId);

        record.Status = "posted"; record.Problem = null;
        record.DocumentId = documentId; record.DocumentNumber = number;
        record.PostedAtUtc = clock.UtcNow; record.Attempts++; record.LastAttemptAtUtc = clock.UtcNow;
        return record.Status;
    }

    public static Actor ActorOf(BillingScale scale, StoreSettings s) =>
        new(scale.CreatedBy, "Scale: " + scale.Name, StaffRole.Cashier, Permissions.For(StaffRole.Cashier),
            s.TenantId, s.BranchId, "Scale " + scale.Name, Guid.NewGuid());

    private async Task<Product> ProductOfAsync(BillingScale scale, BillingScaleRecord record, CancellationToken ct)
    {
        var known = record.ProductId ?? await db.BillingScaleItems.AsNoTracking()
            .Where(i => i.ScaleId == scale.Id && i.Plu == record.Plu && i.ProductId != null)
            .Select(i => i.ProductId).SingleOrDefaultAsync(ct);
        var code = record.Plu.ToString(CultureInfo.InvariantCulture);
        var product = known is { } id
            ? await db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Prices).SingleOrDefaultAsync(p => p.Id == id, ct)
            : await db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Prices)
                .SingleOrDefaultAsync(p => p.TenantId == scale.TenantId && p.ScaleItemCode == code, ct);
        return product ?? throw new DomainException("billing_scale.unknown_plu",
            $"No item has scale item code (PLU) {record.Plu}. Choose the item this record is for, or give the item that code (Catalog › the item).", new Dictionary<string, object?> { ["plu"] = record.Plu });
    }

    /// <summary>Quantity in the item's OWN base unit, positive.</summary>
    public static decimal QuantityOf(BillingScale scale, BillingScaleRecord record, Product product, ProductUnit baseUnit)
    {
        var unit = baseUnit.Code.ToUpperInvariant();
        if (record.WeighMode == BillingWeighMode.Weight)
        {
            if (unit is not "KG" and not "G") throw new DomainException("billing_scale.unit_mismatch",
                $"The scale sold PLU {record.Plu} by weight, but '{product.DisplayName}' is kept in {baseUnit.Code}. Keep it in KG or G, or map the record to the weighed item.");
            var grams = Math.Abs(record.WeightRaw) * BillingScaleCatalog.GramsPerUnit(scale.WeightUnit);
            if (grams == 0) throw new DomainException("billing_scale.zero_weight", $"Record {record.RecordNo} has no weight.");
            return unit == "KG" ? grams / 1000m : grams;
        }
        if (unit is "KG" or "G" && product.AllowFractionalBase)
            throw new DomainException("billing_scale.unit_mismatch",
                $"The scale sold PLU {record.Plu} {BillingScaleCatalog.WeighModeName(record.WeighMode)}, but '{product.DisplayName}' is sold loose by weight in PriveLio.");
        return Math.Max(1m, Math.Abs(record.WeightRaw));
    }

    /// <summary>How far the scale's amount for a piece item may be from PriveLio's before it counts as a price difference.</summary>
    public const decimal ScaleRoundingStep = 0.10m;

    /// <summary>
    /// Splits the scale's tax-inclusive amount and discount into the line's net, discount, tax and
    /// gross at the goods' own tax rate.
    /// </summary>
    public static LineAmounts Split(decimal total, decimal discountWithTax, decimal taxRate)
    {
        var tax = Money.Round(total * taxRate / (100m + taxRate));
        var net = total - tax;
        var discountNet = Money.Round(discountWithTax * 100m / (100m + taxRate));
        return new LineAmounts(net + discountNet, discountNet, net, taxRate, tax, total, total + discountWithTax, discountWithTax);
    }

    /// <summary>
    /// Does a weighed record agree with ITSELF: its weight in the scale's unit × its price a kilo must
    /// come to its amount before discount, within a rupee or one percent of it. Records of the other
    /// weigh modes always agree.
    /// </summary>
    public static bool FiguresAgree(BillingScale scale, BillingScaleRecord record, out decimal worked)
    {
        var kgWeight = Math.Abs(record.WeightRaw) * (decimal)BillingScaleCatalog.GramsPerUnit(scale.WeightUnit) / 1000m;
        worked = Math.Abs(record.UnitPrice) * kgWeight;
        var stated = Math.Abs(record.AmountBeforeDiscount);
        return record.WeighMode != BillingWeighMode.Weight || Math.Abs(worked - stated) <= Math.Max(1m, stated / 100m);
    }

    /// <summary>
    /// What the scale charged against what PriveLio charges for the record. Null means there was no
    /// PriveLio amount to compare with. A weighed record differs when its price a kilo is not PriveLio's;
    /// any other record differs when the amounts are at least <see cref="ScaleRoundingStep"/> apart.
    /// </summary>
    public static decimal? PriceDifference(BillingScaleRecord record, decimal? priveLioPerKg, decimal scaleAmount, decimal? priveLioAmount)
    {
        if (priveLioAmount is not { } against) return null;
        var mismatch = record.WeighMode != BillingWeighMode.Weight
            ? Math.Abs(scaleAmount - against) >= ScaleRoundingStep
            : priveLioPerKg != record.UnitPrice;
        return mismatch ? scaleAmount - against : 0m;
    }

    /// <summary>
    /// What PriveLio charges for the quantity at the item's price of the day and its own tax rate, or
    /// null if the item has no price that day or there is no quantity.
    /// </summary>
    private static decimal? PriveLioAmount(Product product, ProductUnit baseUnit, decimal qty, DateOnly date, bool pricesIncludeTax)
    {
        if (ReturnWithoutBillService.TodayPrice(product, baseUnit, date) is not { } price || qty <= 0m) return null;
        return LineCalculator.Calculate(qty, price, LineDiscount.None, product.TaxRate, pricesIncludeTax).Total;
    }

    /// <summary>
    /// Where the bill belongs: the counter's open shift. The shift the scale opened for itself is
    /// closed without a count once a record of a later business day comes in; with no shift open, one
    /// is opened for the record's business day and kept as the scale's own.
    /// </summary>
    private async Task<Shift> ShiftForAsync(Actor actor, BillingScale scale, Counter counter,
        BillingScaleRecord record, CancellationToken ct)
    {
        var open = await db.Shifts.Where(s => s.CounterId == counter.Id && s.Status == ShiftStatus.Open)
            .SingleOrDefaultAsync(ct);
        if (open is not null && open.Id == scale.AutoShiftId && open.BusinessDate < record.BusinessDate)
        {
            await shifts.CloseWithoutCountAsync(actor, open, CloseNote(scale), ct);
            await db.SaveChangesAsync(ct);
            open = null;
        }
        if (open is not null) return open;

        var opened = await shifts.OpenForScaleAsync(actor, counter, record.BusinessDate, record.SoldAtUtc,
            "Opened by the store PC for the billing scale " + scale.Name + ": its sales go into this shift.", ct);
        scale.AutoShiftId = opened.Id;
        return opened;
    }

    public static string CloseNote(BillingScale scale) =>
        "Closed by the store PC at the end of the business day for the billing scale " + scale.Name +
        ". The scale's drawer is not counted in PriveLio: counted cash is the expected cash.";

    private async Task<(Guid Id, string Number)> SaleAsync(
        Actor actor, BillingScale scale, BillingScaleRecord record, Product product, ProductUnit baseUnit,
        decimal qty, LineAmounts amounts, Branch branch, Counter counter, Shift shift, StoreSettings settings,
        string hash, CancellationToken ct)
    {
        var walkIn = ShopSettingsService.WalkInOf(settings);
        var sale = new Sale
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId, LocationId = settings.DefaultLocationId,
            CounterId = counter.Id, ShiftId = shift.Id, CustomerName = walkIn.Name, PriceTier = PriceTier.Retail,
            PricesIncludeTax = true,
            BusinessDate = record.BusinessDate, PostedAtUtc = record.SoldAtUtc,
            FiscalStatus = FiscalStatus.NotApplicable, CommandId = record.Id,
            StaffId = actor.StaffId, StaffName = actor.StaffName,
            Notes = Short($"Sold on the billing scale {scale.Name}, record {record.RecordNo} of {record.SoldAtLocal}.", 500),
        };
        sale.Number = await numbering.NextBillAsync(actor.TenantId, branch, counter, "sale", record.BusinessDate, ct);

        var line = new SaleLine
        {
            Id = Ids.New(), SaleId = sale.Id, LineNo = 1, ProductId = product.Id, ProductUnitId = baseUnit.Id,
            Sku = product.Sku, Description = product.DisplayName,
            UrduName = string.IsNullOrWhiteSpace(product.UrduName) ? null : product.UrduName.Trim(),
            UnitCode = baseUnit.Code, UnitName = baseUnit.Name, Factor = baseUnit.FactorToBase,
            Qty = qty, BaseQty = qty,
            // The scale's own price, per gram for a weighed item kept in grams
            UnitPrice = UnitPriceOf(record, baseUnit), PriceSource = PriceSource.StandardPrice,
            PriceNote = Short(FormattableString.Invariant($"Scale {scale.Name}: Rs {record.UnitPrice:0.00}{(record.WeighMode == BillingWeighMode.Weight ? " a kg" : string.Empty)}"), 200),
            Gross = amounts.Gross, Discount = amounts.Discount,
            DiscountReason = amounts.Discount > 0m ? "Discount given on the scale" : null,
            TaxCategory = product.TaxCategory, TaxRate = amounts.TaxRate, Tax = amounts.Tax,
            PctCode = product.PctCode, ThirdSchedule = product.ThirdSchedule,
            Net = amounts.Net, Total = amounts.Total,
            MeasureSource = "scale", MeasureDevice = Short(scale.Name + " (" + scale.Model + ")", 120),
            MeasureRaw = Short(record.Raw, 200),
        };
        line.Cost = product.Kind == ProductKind.NonStock ? 0m
            : await stock.IssueAsync(actor, sale.LocationId, product.Id, product.DisplayName, qty,
                MovementType.Sale, new MovementSource("sale", sale.Id, line.Id, record.BusinessDate), new UnitSnapshot(baseUnit.Code, qty, baseUnit.FactorToBase), ct);
        sale.Lines.Add(line);

        sale.GrossTotal = amounts.Gross; sale.DiscountTotal = amounts.Discount;
        sale.TaxTotal = amounts.Tax; sale.Total = amounts.Total;
        sale.Payments.Add(new SalePayment { Id = Ids.New(), SaleId = sale.Id, Tender = Tender.Cash, Amount = sale.Total, Status = PaymentStatus.Recorded });
        sale.CashTendered = sale.Total; sale.ChangeGiven = 0m;

        var draft = new JournalDraft()
            .Debit("1000", sale.Total, shiftId: shift.Id, tender: Tender.Cash)
            .Credit("4000", line.Net).Credit("2200", line.Tax)
            .Debit("5000", line.Cost).Credit("1200", line.Cost);

        db.Sales.Add(sale);
        await fiscal.EnqueueAsync(sale, ct);
        await journal.PostAsync(actor, record.BusinessDate, "sale", sale.Id, sale.Number, "Sale on the scale " + scale.Name, draft, ct);
        await outbox.AddAsync(actor, "sale.posted", "sale", sale.Id, SaleService.EventPayload(sale, await StockPlaces.NameAsync(db, sale.LocationId, ct), hash), ct);
        return (sale.Id, sale.Number);
    }

    /// <summary>
    /// The scale's price per unit of the item's base unit: a weighed item's price a kilo becomes a
    /// price a gram for an item kept in grams; every other record keeps the scale's price.
    /// </summary>
    private static decimal UnitPriceOf(BillingScaleRecord record, ProductUnit baseUnit) =>
        record.WeighMode != BillingWeighMode.Weight || !baseUnit.Code.Equals("G", StringComparison.OrdinalIgnoreCase)
            ? Money.Round(record.UnitPrice)
            : Money.Round(record.UnitPrice / 1000m);

    private async Task<(Guid Id, string Number)> ReturnAsync(
        Actor actor, BillingScale scale, BillingScaleRecord record, Product product, ProductUnit baseUnit,
        decimal qty, LineAmounts amounts, Branch branch, Counter counter, Shift shift, StoreSettings settings,
        CancellationToken ct)
    {
        var ret = new SaleReturn
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId, LocationId = settings.DefaultLocationId,
            CounterId = counter.Id, ShiftId = shift.Id, SaleId = null, SaleNumber = string.Empty,
            BusinessDate = record.BusinessDate, PostedAtUtc = record.SoldAtUtc,
            RefundTender = Tender.Cash, Reason = Short($"Refund on the billing scale {scale.Name} (record {record.RecordNo} of {record.SoldAtLocal}).", 500),
            CommandId = record.Id, StaffId = actor.StaffId,
        };
        ret.Number = await numbering.NextBillAsync(actor.TenantId, branch, counter, "return", record.BusinessDate, ct);

        var unitCost = product.Kind == ProductKind.NonStock ? 0m
            : await UnitCostAsync(actor, product.Id, ct)
              ?? throw new DomainException("return.no_cost", "'" + product.DisplayName + "' has never been bought or counted in here, so it has no cost to go back at. Receive or count it first, then post the refund again.");
        var cost = Money.Round(unitCost * qty);
        var line = new SaleReturnLine
        {
            Id = Ids.New(), ReturnId = ret.Id, ProductId = product.Id, Description = product.DisplayName,
            UrduName = string.IsNullOrWhiteSpace(product.UrduName) ? null : product.UrduName.Trim(),
            UnitCode = baseUnit.Code, UnitQty = qty, Factor = baseUnit.FactorToBase, BaseQty = qty,
            Net = amounts.Net, Tax = amounts.Tax, Cost = cost, RestockState = StockState.Sellable,
            PriceReason = "Refunded on the scale at the scale's price",
        };
        ret.Lines.Add(line);
        if (product.Kind != ProductKind.NonStock)
            await stock.ReceiveAsync(actor, ret.LocationId, product.Id, StockState.Sellable, qty, cost,
                MovementType.CustomerReturn, new MovementSource("sale_return", ret.Id, line.Id, record.BusinessDate),
                new UnitSnapshot(baseUnit.Code, qty, baseUnit.FactorToBase), ct);

        ret.NetTotal = line.Net; ret.TaxTotal = line.Tax; ret.Total = line.Net + line.Tax;
        ret.CostTotal = cost;
        var draft = new JournalDraft()
            .Debit("4100", ret.NetTotal).Debit("2200", ret.TaxTotal)
            .Credit("1000", ret.Total, shiftId: shift.Id, tender: Tender.Cash)
            .Debit("1200", ret.CostTotal).Credit("5000", ret.CostTotal);

        db.SaleReturns.Add(ret);
        await fiscal.EnqueueReturnWithoutBillAsync(ret, [new Fiscal.PralInvoice.CreditLine(product.Sku, product.DisplayName, baseUnit.Name, qty,
            product.PctCode, product.TaxRate, product.ThirdSchedule, line.Net, line.Tax)], string.Empty, ct);
        await journal.PostAsync(actor, record.BusinessDate, "sale_return", ret.Id, ret.Number, "Refund on the scale " + scale.Name, draft, ct);
        var place = await StockPlaces.NameAsync(db, ret.LocationId, ct);
        await outbox.AddAsync(actor, "sale_return.posted", "sale_return", ret.Id, new
        {
            ret.Id, ret.Number, SaleId = (Guid?)null, withoutBill = true, ret.CustomerId,
            ret.BusinessDate, ret.NetTotal, ret.TaxTotal, ret.Total, ret.CostTotal, ret.RefundTender,
            ret.RefundMoneyAccountId, ret.RefundMoneyAccountName,
            lines = ret.Lines.Select(l => new { l.Id, SaleLineId = (Guid?)null, l.ProductId, l.BaseQty, l.Net, l.Tax, l.Cost,
                l.RestockState, l.PriceReason, ret.LocationId, LocationName = place,
                l.UnitCode, l.UnitQty, l.Factor, l.Description }),
            ret.CounterId, ret.ShiftId, ret.Reason, ret.StaffId, actor.StaffName, ret.CommandId, ret.RefundReference,
        }, ct);
        return (ret.Id, ret.Number);
    }

    /// <summary>What the shop PAID for the item, for a refund - its own weighted-average cost while it
    /// holds some, else the cost it last came in at, and null if it has never come in.</summary>
    private async Task<decimal?> UnitCostAsync(Actor actor, Guid productId, CancellationToken ct)
    {
        var (qty, value) = await db.StockBalances.AsNoTracking()
            .Where(b => b.TenantId == actor.TenantId && b.ProductId == productId && b.State == StockState.Sellable)
            .Select(b => new { b.QtyBase, b.Value }).ToListAsync(ct) is { } held
            ? (held.Sum(b => b.QtyBase), held.Sum(b => b.Value)) : (0m, 0m);
        if (qty > 0m && value > 0m) return Valuation.AverageUnitCost(qty, value);

        // Nothing held: the last cost it came in at
        var last = await db.InventoryMovements.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId && m.ProductId == productId && m.QtyBase > 0m && m.Value > 0m)
            .OrderByDescending(m => m.OccurredAtUtc).Select(m => new { m.QtyBase, m.Value }).FirstOrDefaultAsync(ct);
        return last is not null ? last.Value / last.QtyBase : null;
    }

    private static string? Short(string? text, int max) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim()[..Math.Min(max, text.Trim().Length)];
}
