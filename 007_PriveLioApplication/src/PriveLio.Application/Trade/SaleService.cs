/*
 * Decides whether a sale may go ahead when it includes expired stock, and checks the walk-in
 * buyer's details against the shop's settings. It also loads sales for reading and maps a sale to
 * its API shape and to an event payload. The expiry check reads the shop's ExpiredSale rule and
 * then either does nothing, blocks the sale, asks for a manager's approval or asks for a warning
 * to be accepted. Reading a bill goes through OwnBillsOnly, so by-number and by-id lookups apply
 * the same visibility rule.
 */
using System.Text.Json;
using PriveLio.Application.Identity;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

public sealed partial class SaleService
{
    /// <summary>
    /// Returns the expired items, how the sale was let through ("approved" or "warned"), who let it
    /// through, and any approval that was used. When nothing applies, it returns an empty list and
    /// nulls.
    /// </summary>
    private async Task<(IReadOnlyList<ExpiredItemDto> Items, string Result, string? By, ApprovalUse? Use)>
        ExpiredStockAsync(Actor actor, PostSaleRequest r, IEnumerable<Product> products,
            PriveLio.Domain.Store.StoreSettings settings,
            DateOnly today, CancellationToken ct)
    {
        string rule = ProductSettingsService.ExpiryOf(settings).ExpiredSale;
        // The "allow" rule returns before the stock query, so no expiry lookup is done at all.
        if (rule == "allow") return ([], null, null, null);

        var expired = await ExpiryRules.ExpiredAsync(db, products, today, ct, settings.DefaultLocationId);
        if (expired.Count == 0) return ([], null, null, null);

        string words = ExpiryRules.Words(expired);
        var details = ExpiryRules.Details(expired, rule);
        // "block" stops the sale whatever the actor's permissions are. The details list the
        // expired items for the client to show.
        if (rule == "block")
            throw new DomainException("expiry.blocked", words +
                " This shop does not sell an item while it has expired stock: write the expired stock off or mark it damaged first (Stock › Adjustments).",
                details);
        // Under "approval", an actor who already holds the override permission is not asked for an
        // approval and falls through to the warning check below.
        if (rule == "approval" && !actor.Can("sale.expired_override"))
        {
            // The approval is tied to this command and to the expired product ids, so an approval
            // given for one bill or one set of items does not match another.
            var use = await approvals.UseAsync(actor, r.ExpiryApprovalId, "sale_expired",
                ApprovalSubjects.SaleExpired(r.CommandId, expired.Select(i => i.ProductId)), ct);
            // Both a missing approval and an approver who lacks the override permission are
            // refused in the same way.
            if (use is null || !use.Actor.Can("sale.expired_override"))
                throw new PermissionDeniedException("sale.expired_override",
                    words + " A manager can approve this bill.", details);
            return (expired, "approved", use.ApproverName, use);
        }
        // This is reached under "warned" approval rules and under any rule value other than allow,
        // block or approval. The sale goes ahead only once the client resends it with the warning
        // accepted.
        if (r.AcceptExpiryWarning != true)
            throw new DomainException("expiry.warning", words + " Check the date on the pack. Sell it anyway?", details);
        return (expired, "warned", actor.StaffName, null);
    }

    /// <summary>
    /// Returns the cleaned buyer name and the normalised phone. It throws on the first group of
    /// failures in this order: a required customer is missing, then field errors, then a missing
    /// buyer on a large walk-in bill.
    /// </summary>
    private static (string? name, string? phone) Buyer(PostSaleRequest r, Customer? customer, WalkInSettingsDto walkIn, decimal total)
    {
        if (customer is null && walkIn.CustomerRequired)
            throw new DomainException("sale.customer_required",
                "This shop bills only its own customers (Settings › Sales): choose the customer before payment.",
                new Dictionary<string, object?> { ["customerId"] = "Choose the customer (F4)." });

        string? name = WalkInBuyer.CleanName(r.BuyerName);
        string? typedPhone = string.IsNullOrWhiteSpace(r.BuyerPhone) ? null : r.BuyerPhone;
        var fields = new Dictionary<string, object?>();
        // Buyer details typed on a bill that already has a customer are rejected rather than
        // ignored. The name's own check runs only when this conflict is not present.
        if (customer is not null && (name is not null || typedPhone is not null))
            fields["buyerName"] = $"The buyer's details are for walk-in bills: this bill's customer is {customer.Name}.";
        else if (WalkInBuyer.NameProblem(name) is { } problem)
            fields["buyerName"] = problem;
        string? phone = WalkInBuyer.NormalizePhone(typedPhone);
        // Phone digits that were typed but cannot be normalised are an error. A blank phone is
        // not.
        if (typedPhone is not null && phone is null)
            fields["buyerPhone"] = "Enter a Pakistani mobile number, e.g. 0300-1234567.";
        // Name and phone errors are collected first and raised together, so the user sees both at
        // once.
        if (fields.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", fields);

        // A name or a phone is enough. The threshold applies only to walk-in bills, and whether it
        // applies is decided by BuyerRequiredFor.
        if (customer is null && walkIn.BuyerRequiredFor(total) && name is null && phone is null)
        {
            decimal from = walkIn.BuyerRequiredFrom!.Value;
            throw new DomainException("sale.buyer_required",
                $"A walk-in bill of Rs {PriveLio.Domain.Common.Money.Format(from)} or more needs the buyer's name or mobile number (Settings › Sales › Walk-in customers). This bill is Rs {PriveLio.Domain.Common.Money.Format(total)}.",
                new Dictionary<string, object?>
                {
                    ["buyerName"] = "Enter the buyer's name or mobile number.",
                    ["requiredFrom"] = from, ["total"] = total,
                });
        }
        return (name, phone);
    }

    /// <summary>
    /// The visibility rule is applied here. PostedAsync skips it.
    /// </summary>
    public Task<SaleDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
        => LoadAsync(actor, id, OwnBillsOnly(actor), ct);

    // A route straight to the sale that was just made: the seller's own bill, by construction.
    internal Task<SaleDto> PostedAsync(Actor actor, Guid id, CancellationToken ct)
        => LoadAsync(actor, id, onlyStaffId: null, ct);

    // A counter seller sees the bills they rang; everyone else sees them all.
    private static Guid? OwnBillsOnly(Actor actor)
    {
        if (actor.Can("reports.view")) return null;
        if (actor.Can("sale.post")) return actor.StaffId;
        // An actor with neither permission gets an exception, not an empty result.
        throw new PermissionDeniedException("reports.view");
    }

    /// <summary>
    /// Finds the id within the actor's tenant, then reads the bill through GetAsync, so a counter
    /// seller still cannot open another seller's bill by its number.
    /// </summary>
    public async Task<SaleDto> GetByNumberAsync(Actor actor, string number, CancellationToken ct)
    {
        // The number is trimmed and upper-cased before matching, so " ab12 " finds "AB12". More
        // than one match in a tenant makes SingleOrDefaultAsync throw.
        var id = await db.Sales.AsNoTracking()
            .Where(x => x.Number == number.Trim().ToUpperInvariant() && x.TenantId == actor.TenantId)
            .Select(x => (Guid?)x.Id).SingleOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Sale), number);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// A single date is used as both the start and the end of the range. The FBR flag turns into
    /// the "fbr_pending" status filter.
    /// </summary>
    public Task<SaleListDto> ListAsync(Actor actor, DateOnly? date, int page, int pageSize,
        CancellationToken ct, bool notYetWithFbr = false)
        => ListAsync(actor, new SaleListQuery(date, date, null, null, null, null,
            notYetWithFbr ? "fbr_pending" : null, page, pageSize, null), ct);

    /// <summary>
    /// Lines are ordered by LineNo. Each line's returnable quantity is BaseQty minus
    /// ReturnedBaseQty, so 10 sold and 3 returned leaves 7. A void's cash figure is the sum of cash
    /// payments only when a void shift is recorded, otherwise 0. The khata note appears only when
    /// an override exists, and its author falls back to the seller.
    /// </summary>
    public static SaleDto ToDto(Sale s, string counterCode)
        => new(s.Id, s.Number, counterCode, s.BusinessDate, s.PostedAtUtc,
            s.CustomerId, s.CustomerName, s.StaffName, s.GrossTotal, s.DiscountTotal, s.TaxTotal,
            s.Total, s.CashTendered, s.ChangeGiven, s.OnAccountAmount, s.ReturnedTotal,
            StatusName(s.Status), Snake(s.FiscalStatus),
            s.Lines.OrderBy(l => l.LineNo).Select(l => new SaleLineDto(l.Id, l.LineNo, l.ProductId, l.ProductUnitId,
                l.Sku, l.Description, l.UnitCode, l.UnitName, l.Factor, l.Qty, l.BaseQty,
                l.UnitPrice, Snake(l.PriceSource), l.Gross, l.Discount, l.Net, l.TaxRate, l.Tax, l.Total,
                l.ReturnedBaseQty,
                // A bill that has been voided holds nothing back.
                s.Status == DocumentStatus.Voided ? 0m : l.BaseQty - l.ReturnedBaseQty,
                l.PriceNote, l.DiscountReason, l.UrduName)).ToList(),
            [.. s.Payments.Select(p => new SalePaymentDto((TenderDto)p.Tender,
                p.Amount, p.Reference, Snake(p.Status)))],
            null, null, s.PosFee, null, 0, null, s.Rounding,
            s.VoidedAtUtc is { } at ? new SaleVoidDto(at, s.VoidedByName ?? "", s.VoidReason ?? "", s.VoidShiftId is null ? 0m : s.Payments.Where(p => p.Tender == Tender.Cash).Sum(p => p.Amount), null) : null,
            null, s.CustomerBalanceAfter, s.BuyerName, s.BuyerPhone, (PriceTierDto)s.PriceTier, null, null,
            s.KhataOverride is null ? null : new SaleKhataNoteDto(s.KhataOverride, s.KhataOverrideBy ?? s.StaffName, s.KhataLimit, s.KhataOverLimitBy, s.KhataOverdueDays), s.PricesIncludeTax);

    /// <summary>
    /// Any status other than Voided is reported as "posted".
    /// </summary>
    internal static string StatusName(DocumentStatus status) => status == DocumentStatus.Voided ? "voided" : "posted";

    /// <summary>
    /// The buyer's phone is masked before it goes into the payload. A payment's top-level Reference
    /// is kept only when the payment has a payment intent. Extra adds line links to order lines,
    /// SKUs and notes.
    /// </summary>
    internal static object EventPayload(Sale s, string? locationName,
        string? requestHash = null, Guid? heldBillId = null)
        => new
        {
            s.Id, s.Number, s.CounterId, s.ShiftId, s.CustomerId, s.BusinessDate, s.PostedAtUtc,
            s.GrossTotal, s.DiscountTotal, s.TaxTotal, s.Rounding, s.PosFee, s.Total, s.OnAccountAmount, s.FiscalStatus,
            Lines = s.Lines.Select(l => new
            {
                l.Id, l.ProductId, l.ProductUnitId, l.Description, l.UnitCode,
                l.Factor, l.Qty, l.BaseQty, l.UnitPrice, l.PriceSource, l.Gross, l.Discount, l.TaxCategory, l.TaxRate,
                l.Tax, l.Net, l.Total, l.Cost, s.LocationId, LocationName = locationName,
            }),
            Payments = s.Payments.Select(p => new
            {
                p.Tender, p.Amount, p.Status, p.MoneyAccountId,
                p.MoneyAccountName, p.GatewayProvider, Reference = p.PaymentIntentId is null ? null : p.Reference,
            }),
            s.BuyerName, BuyerPhone = WalkInBuyer.MaskPhone(s.BuyerPhone), s.PriceTier, s.PricesIncludeTax, s.StaffId, s.StaffName, s.CommandId,
            RequestHash = requestHash, s.CustomerName, s.CashTendered, s.ChangeGiven, s.OrderId, HeldBillId = heldBillId, s.CustomerBalanceAfter,
            Extra = new
            {
                Lines = s.Lines.Select(l => new { l.Id, l.OrderLineId, l.Sku, l.UnitName, l.PriceNote, l.DiscountReason }),
                Payments = s.Payments.Select(p => new { p.Tender, p.Amount, p.Reference }),
            },
        };

    /// <summary>
    /// Turns an enum member's name into lower snake case, so a member named FbrPending becomes
    /// "fbr_pending".
    /// </summary>
    internal static string Snake<T>(T value) where T : struct, Enum
        => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString()!);

    // Turns an amount of money into a quantity at the unit price, to three decimals.
    internal static decimal QuantityFor(decimal amount, decimal unitPrice) => unitPrice <= 0
        ? throw new DomainException("measure.no_price", "This item has no price, so an amount cannot be turned into a quantity.")
        : Math.Round(amount / unitPrice, 3, MidpointRounding.AwayFromZero);

    private sealed partial record PricedLine(Product Product, ProductUnit Unit, SaleLineInput Input,
        decimal BaseQty, ResolvedPrice Price, LineAmounts Amounts, decimal AvailableBase,
        List<string> Warnings, CustomerOrderLine? OrderLine);
}
