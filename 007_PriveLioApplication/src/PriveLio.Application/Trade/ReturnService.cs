/*
 * Posts customer returns against posted sales and reads them back as single records or a paged
 * history. PostAsync does all its work inside one unit-of-work write. It checks the command guard
 * for a replay, uses up any supervisor approval, and validates the sale, counter, open shift,
 * refund tender and reference. It then builds the return lines, adds to each sale line's running
 * returned totals, receives stock back into the issuing lots, posts a journal, and queues fiscal
 * and outbox work. After the write it reports to fiscal and reloads the return through LoadAsync.
 * GetAsync and ListAsync both apply OwnReturnsOnly so a cashier only reaches their own returns,
 * and ListAsync turns page rows into summaries through SummariesAsync.
 */
using PriveLio.Application.Fiscal;
using PriveLio.Application.Identity;
using PriveLio.Application.Payments;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Trade;

/// <summary>
/// Holds no state beyond its injected collaborators, so every call shares the same database context
/// and unit of work for its reads and writes.
/// </summary>
public sealed class ReturnService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly CommandGuard guard;
    private readonly Numbering numbering;
    private readonly StockLedger stock;
    private readonly JournalPoster journal;
    private readonly Outbox outbox;
    private readonly IClock clock;
    private readonly FiscalService fiscal;
    private readonly ApprovalService approvals;
    private readonly MoneyAccountService moneyAccounts;

    public ReturnService(IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering, StockLedger stock,
        JournalPoster journal, Outbox outbox, IClock clock, FiscalService fiscal, ApprovalService approvals,
        MoneyAccountService moneyAccounts)
    {
        this.db = db; this.uow = uow; this.guard = guard; this.numbering = numbering; this.stock = stock;
        this.journal = journal; this.outbox = outbox; this.clock = clock; this.fiscal = fiscal; this.approvals = approvals;
        this.moneyAccounts = moneyAccounts;
    }

    /// <summary>
    /// Hands back the stored return as LoadAsync reads it with no staff filter, so the poster
    /// always sees the result. A repeated command gets the earlier result from the guard instead of
    /// posting a second return.
    /// </summary>
    public async Task<ReturnDto> PostAsync(Actor actor, PostReturnRequest r, CancellationToken ct)
    {
        // A supervisor's sign-off stands in for the return permission the cashier lacks; it is checked
        // inside the same transaction as the return.
        if (r.ApprovalId is null) actor.Require("sale.return");
        // The same hash goes to the guard both when looking for an earlier result and when
        // recording this one, so both calls see one fingerprint of the request.
        var hash = RequestHash.Of(r);

        var id = await uow.WriteAsync(async () =>
        {
            // Checked first inside the write, so a replay returns before any approval is consumed,
            // any sale line is changed or any stock moves.
            if (await guard.ExistingResultAsync(r.CommandId, "sale.return", hash, ct) is { } done) return done;

            // The sign-off covers exactly this sale, refund tender and lines.
            var approved = await approvals.UseAsync(actor, r.ApprovalId, "return",
                ApprovalSubjects.Return(r.SaleId, r.RefundTender, r.Lines), ct);
            // With an approval the permission is checked on the approving actor; without one it
            // repeats the check already made on the caller before the write.
            var gate = approved?.Actor ?? actor;
            gate.Require("sale.return");

            if (string.IsNullOrWhiteSpace(r.Reason))
                throw new DomainException("return.reason_required", "Enter the reason for the return.");
            // The pattern rejects a null line list as well as an empty one.
            if (r.Lines is not { Count: > 0 }) throw new DomainException("return.empty", "Choose at least one item to return.");

            // Scoping by tenant makes another tenant's sale id read as not found. The sale and its
            // lines are tracked because the returned totals on each line are changed below.
            var sale = await db.Sales.Include(x => x.Lines)
                .SingleOrDefaultAsync(s => s.Id == r.SaleId && s.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Sale", r.SaleId);
            // A voided bill already had everything on it reversed, so there is nothing left to return.
            if (sale.Status == DocumentStatus.Voided)
                throw new DomainException("return.sale_voided", $"{sale.Number} was voided: everything on it was already reversed.");
            // Any status other than Posted or Voided, such as a draft, is refused here.
            if (sale.Status != DocumentStatus.Posted)
                throw new DomainException("return.sale_not_posted", "Only posted sales can be returned against.");

            // The return is numbered on the actor's branch and the counter it is taken at.
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            // A counter from another branch is treated as not found, so the return is always
            // numbered and held on the actor's own branch.
            var counter = await db.Counters.AsNoTracking()
                .SingleOrDefaultAsync(c => c.Id == r.CounterId && c.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException("Counter", r.CounterId);
            // A refund changes the cash the counter holds, so it is recorded against the drawer in use.
            var shift = await db.Shifts.AsNoTracking().SingleOrDefaultAsync(
                s => s.CounterId == counter.Id && s.Status == ShiftStatus.Open, ct)
                ?? throw new DomainException("shift.not_open", $"Open a shift on {counter.Name} before taking a return.");

            // The request carries the tender as a contract value; it is cast to the domain Tender
            // used by every check and posting below.
            var tender = (Tender)r.RefundTender;
            if (tender.IsCustomerAccount() && sale.CustomerId is null)
                throw new DomainException("return.no_account", "A walk-in sale cannot be refunded to a customer account or advance.");
            // The money account the bill was paid into with this tender guides which account the refund leaves from.
            var soldInto = await db.SalePayments.AsNoTracking()
                .Where(p => p.SaleId == sale.Id && p.Tender == tender && p.MoneyAccountId != null)
                .Select(p => p.MoneyAccountId).FirstOrDefaultAsync(ct);
            // The explicit account from the request and the account the sale was paid into are
            // both passed in; the field name is what a validation error is reported against.
            var refund = await moneyAccounts.ChooseAsync(actor.TenantId, tender, r.RefundMoneyAccountId, ct,
                preferred: soldInto, field: "refundMoneyAccountId");
            // The gateway the bill's money came in through with this tender, if any.
            var refundGateway = await db.SalePayments.AsNoTracking()
                .Where(p => p.SaleId == sale.Id && p.Tender == tender && p.PaymentIntentId != null)
                .Select(p => p.GatewayProvider).FirstOrDefaultAsync(ct);
            // Normalise first and measure the trimmed value — a whitespace-only reference behaves like
            // "not supplied".
            var refundReference = string.IsNullOrWhiteSpace(r.RefundReference) ? null : r.RefundReference.Trim();
            // The null-conditional comparison is false when no reference was given, so only a
            // present, trimmed reference longer than 80 characters fails.
            if (refundReference?.Length > 80)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?>
                    {
                        ["refundReference"] = "Keep the reference to 80 characters."
                    });
            // A bill taken through a payment gateway is refunded in the gateway's own portal; its reference is required here.
            if (refundGateway is not null && refundReference is null)
                throw new DomainException("return.gateway_refund_reference",
                    $"{sale.Number} was paid by {Tenders.Label(tender)} through {GatewayProviders.Name(refundGateway)}. " +
                    "Refund it in the gateway's merchant portal (PriveLio does not send refunds), then enter that refund's reference here.",
                    new Dictionary<string, object?>
                    {
                        ["refundReference"] = "Enter the refund's reference from the gateway's merchant portal."
                    });

            // Products for every line on the sale are loaded once, with their units, so the loop
            // can look each one up by id without another query.
            var productIds = sale.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products.AsNoTracking().Include(p => p.Units)
                .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

            // One clock reading supplies both the UTC posting time and the business date, so the
            // two always describe the same instant.
            var now = clock.UtcNow;
            var localDay = clock.BusinessDate(now);

            var ret = new SaleReturn
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                LocationId = sale.LocationId, CounterId = counter.Id, ShiftId = shift.Id,
                SaleId = sale.Id, SaleNumber = sale.Number, CustomerId = sale.CustomerId,
                BusinessDate = localDay, PostedAtUtc = now,
                RefundTender = tender,
                RefundMoneyAccountId = refund.MoneyAccountId, RefundMoneyAccountName = refund.Name,
                RefundReference = refundReference, RefundGateway = refundGateway,
                Reason = r.Reason.Trim(), CommandId = r.CommandId, StaffId = actor.StaffId
            };
            // The number comes from the "return" series for this branch, counter and business
            // date.
            ret.Number = await numbering.NextBillAsync(actor.TenantId, branch, counter, "return", localDay, ct);

            foreach (var input in r.Lines)
            {
                // A sale line id that is not on this bill is rejected. If the same line appears
                // twice in the request, each entry is applied in turn and adds to that line's
                // returned totals.
                var line = sale.Lines.SingleOrDefault(l => l.Id == input.SaleLineId)
                    ?? throw new DomainException("return.line_not_in_sale", "That item is not on this bill.");
                var product = products[line.ProductId];
                // When no unit is given, the unit the line was sold in is used; a unit belonging
                // to a different product fails here.
                var unit = product.Units.SingleOrDefault(u => u.Id == (input.UnitId ?? line.ProductUnitId))
                    ?? throw new DomainException("uom.unknown", $"That unit does not belong to '{line.Description}'.");

                // A zero or negative quantity is rejected before conversion, and the product's
                // AllowFractionalBase flag is passed through to the conversion to base units.
                var baseQty = UnitConversion.ToBase(Qty.Positive(input.Qty, "quantity"), unit, product.AllowFractionalBase);
                // The share holds the net, tax and cost that belong to this base quantity of the
                // sold line; the same figures fill the return line and the sale line's running
                // totals.
                var share = ReturnMath.Share(line, baseQty);

                // These running totals are saved with the return, and the full-return rounding
                // check after the loop compares ReturnedBaseQty against each line's BaseQty.
                line.ReturnedBaseQty += baseQty;
                line.ReturnedNet += share.Net;
                line.ReturnedTax += share.Tax;
                line.ReturnedCost += share.Cost;

                var retLine = new SaleReturnLine
                {
                    Id = Ids.New(), ReturnId = ret.Id, SaleLineId = line.Id, ProductId = line.ProductId,
                    Description = line.Description, UrduName = line.UrduName,
                    UnitCode = unit.Code, UnitQty = input.Qty, Factor = unit.FactorToBase, BaseQty = baseQty,
                    Net = share.Net, Tax = share.Tax, Cost = share.Cost,
                    RestockState = (StockState)input.RestockState
                };
                // The line is added before the stock step so a non-stock product still appears on
                // the return and in its totals.
                ret.Lines.Add(retLine);

                // Serialised items are not received back into stock here.
                if (product.Kind == ProductKind.NonStock) { continue; }

                // The quantity goes back into the lots this bill issued, in the state the cashier chose.
                var returnable = await StockLots.ReturnableAsync(db, sale.Id, line.Id, ct);
                // Stock comes back at the share's cost, linked to this return line, into the lots
                // the bill issued; LotRest.NoDate is passed for the part those lots do not cover.
                await stock.ReceiveAsync(actor, sale.LocationId, line.ProductId, (StockState)input.RestockState, baseQty,
                    share.Cost, MovementType.CustomerReturn,
                    new MovementSource("sale_return", ret.Id, retLine.Id, localDay, ret.Number),
                    new UnitSnapshot(unit.Code, input.Qty, unit.FactorToBase), ct,
                    lots: LotPlan.Into(returnable, LotRest.NoDate));
            }

            // The totals are summed from the return lines, so they match whatever the loop
            // produced.
            ret.NetTotal = ret.Lines.Sum(l => l.Net);
            ret.TaxTotal = ret.Lines.Sum(l => l.Tax);
            // The bill's rounding is carried only by the return that leaves every sale line fully
            // returned. For example, net 100 and tax 17 with a bill rounding of -0.50 give a total
            // of 116.50, while any earlier partial return carries rounding 0.
            ret.Rounding = sale.Lines.All(l => l.ReturnedBaseQty == l.BaseQty) ? sale.Rounding : 0m;
            ret.Total = ret.NetTotal + ret.TaxTotal + ret.Rounding;
            ret.CostTotal = ret.Lines.Sum(l => l.Cost);

            // The sale keeps a running total of what has been returned against it.
            sale.ReturnedTotal += ret.Total;

            // A gateway refund is recorded against the payment it reverses; the amount it covers is
            // credited to the gateway clearing account below.
            var refundedFromCapture = 0m;
            // A refund is recorded against the payment only when the bill came through a gateway
            // and the total is positive. The amount it hands back is the part of the refund taken
            // from the captured payment.
            if (refundGateway is not null && ret.Total > 0m)
                refundedFromCapture = await PaymentIntentService.RecordRefundAsync(db, actor, sale.Id,
                    tender, ret.Total, refundReference,
                    $"Return {ret.Number}: refunded outside PriveLio", now, ct);

            // Party details are tagged only for customer-account tenders, and the shift only for
            // cash, so a cash refund is tied to the drawer of the open shift.
            PartyType? partyType = tender.IsCustomerAccount() ? PartyType.Customer : null;
            Guid? partyId = tender.IsCustomerAccount() ? sale.CustomerId : null;
            Guid? shiftId = tender == Tender.Cash ? shift.Id : null;

            // Sales returns and output tax are reversed against the refund account; stock comes back at
            // cost, and any rounding on a fully returned bill is undone.
            var draft = new JournalDraft()
                .Debit("4100", ret.NetTotal)
                .Debit("2200", ret.TaxTotal)
                .Credit(refund.AccountCode, Math.Max(0m, ret.Total) - refundedFromCapture, partyType, partyId, shiftId, tender)
                .Credit("1040", refundedFromCapture, null, null, null, tender)
                .Debit(refund.AccountCode, Math.Max(0m, -ret.Total), partyType, partyId, shiftId, tender)
                .Debit("1200", ret.CostTotal)
                .Credit("5000", ret.CostTotal)
                .Debit("5300", Math.Max(0m, ret.Rounding))
                .Credit("5300", Math.Max(0m, -ret.Rounding));

            // The return is added to the context before the fiscal and journal calls that refer to
            // it.
            db.SaleReturns.Add(ret);
            await fiscal.EnqueueReturnAsync(ret, sale, ct);
            // The debits and credits balance. With total 116.50, nothing from a capture and
            // rounding -0.50: 4100 takes 100 and 2200 takes 17 as debits, the refund account takes
            // 116.50 and 5300 takes 0.50 as credits, and both sides come to 117. A negative total
            // instead debits the refund account.
            await journal.PostAsync(actor, localDay, "sale_return", ret.Id, ret.Number,
                $"Return against {sale.Number}: {ret.Reason}", draft, ct);

            // The stock place name is resolved once and copied onto every line in the event
            // payload.
            var place = await StockPlaces.NameAsync(db, ret.LocationId, ct);
            // GatewayRefundReference is filled only for gateway refunds; the plain RefundReference
            // is also sent as it stands.
            await outbox.AddAsync(actor, "sale_return.posted", "sale_return", ret.Id, new
            {
                ret.Id, ret.Number, ret.SaleId, ret.BusinessDate, ret.NetTotal, ret.TaxTotal, ret.Rounding, ret.Total, ret.CostTotal,
                ret.RefundTender, ret.RefundMoneyAccountId, ret.RefundMoneyAccountName,
                ret.RefundGateway, GatewayRefundReference = ret.RefundGateway is null ? null : ret.RefundReference,
                ret.CustomerId,
                Lines = ret.Lines.Select(l => new
                {
                    l.Id, l.SaleLineId,
                    l.ProductId, l.BaseQty, l.Net, l.Tax, l.Cost, l.RestockState,
                    ret.LocationId, StockPlace = place,
                    l.UnitCode, l.UnitQty, Factor = l.Factor, l.Description
                }),
                ret.CounterId, ret.ShiftId, ret.SaleNumber, ret.Reason, ret.StaffId,
                StaffName = actor.StaffName, ret.CommandId, ret.RefundReference
            }, ct);

            // Recorded inside the same write, so a later replay of this CommandId finds this
            // return's id.
            guard.Record(actor, r.CommandId, "sale.return", hash, "sale_return", ret.Id);
            // The approval, if one was used, is closed against this return in the same write.
            approved?.Complete("sale_return", ret.Id);
            return ret.Id;
        }, ct);

        // This runs after the write for both new posts and replays, since a replay also yields an
        // id.
        await fiscal.ReportAfterPostingAsync(null, id);
        return await LoadAsync(actor, id, null, ct);
    }

    /// <summary>A single refund. Own returns stay available to anyone who rang them; everyone else needs the report.</summary>
    public Task<ReturnDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
        => LoadAsync(actor, id, OwnReturnsOnly(actor), ct);

    /// <summary>
    /// Report viewers and those who may take returns see every return; a cashier sees only the returns they rang.
    /// </summary>
    private static Guid? OwnReturnsOnly(Actor actor)
        => actor.Can("reports.view") || actor.Can("sale.return") ? null
            : actor.Can("sale.post") ? actor.StaffId
            : throw new PermissionDeniedException("reports.view");

    /// <summary>
    /// A null onlyStaffId means no restriction. Otherwise a return rung by someone else fails with
    /// permission denied rather than not found.
    /// </summary>
    private async Task<ReturnDto> LoadAsync(Actor actor, Guid id, Guid? onlyStaffId, CancellationToken ct)
    {
        var data = await db.SaleReturns.AsNoTracking().Include(r => r.Lines)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Return", id);
        if (onlyStaffId is { } own && data.StaffId != own)
            throw new PermissionDeniedException("reports.view");

        // A return linked to a sale shows the customer name held on that sale; one without a sale
        // falls back to the customer record's current name.
        var customerName = data.SaleId is not null
            ? await db.Sales.AsNoTracking()
                .Where(s => s.Id == data.SaleId).Select(s => s.CustomerName).SingleOrDefaultAsync(ct)
            : await db.Customers.AsNoTracking()
                .Where(c => c.Id == data.CustomerId).Select(c => c.Name).SingleOrDefaultAsync(ct);
        var staff = await db.Staff.AsNoTracking()
            .Where(s => s.Id == data.StaffId).Select(s => s.DisplayName).SingleOrDefaultAsync(ct);
        var counter = await db.Counters.AsNoTracking()
            .Where(c => c.Id == data.CounterId).Select(c => c.Code).SingleOrDefaultAsync(ct);
        var place = await db.Locations.AsNoTracking()
            .Where(l => l.Id == data.LocationId).Select(l => l.Name).SingleOrDefaultAsync(ct);

        // Only copies with a CopyNumber above zero are counted as printed.
        var printed = await db.PrintJobs.AsNoTracking().CountAsync(j =>
            j.DocumentType == "sale_return" && j.DocumentId == data.Id && j.CopyNumber > 0, ct);

        var ret = new ReturnDto(data.Id, data.Number, data.SaleId, data.SaleNumber, data.BusinessDate, data.PostedAtUtc,
            data.NetTotal, data.TaxTotal, data.Total, (TenderDto)data.RefundTender, data.Reason,
            data.Lines.Select(l => new ReturnLineDto(l.SaleLineId, l.Description, l.UnitCode, l.UnitQty,
                l.BaseQty, l.Net, l.Tax, l.Cost, (StockStateDto)l.RestockState, l.PriceReason, l.UrduName)).ToList(),
            FiscalService.ReceiptOf(await fiscal.ForReturnAsync(data.Id, ct)),
            data.CustomerId, customerName, staff, counter, place, printed, data.Rounding,
            await ApprovalService.NoteAsync(db, "sale_return", data.Id, ct),
            data.RefundMoneyAccountId, data.RefundMoneyAccountName, data.RefundReference, data.RefundGateway);
        return ret;
    }

    /// <summary>
    /// The return history: a page of returns, filtered by date, sale, or a number/customer search, with
    /// heading totals over every matching return.
    /// </summary>
    public async Task<ReturnListDto> ListAsync(Actor actor, ReturnListQuery f, CancellationToken ct)
    {
        // Resolved first, so an actor with none of the permissions fails before the date checks.
        var own = OwnReturnsOnly(actor);
        if (f.From is { } from2 && f.To is { } to2 && to2 < from2)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["to"] = "The end date is before the start date." });
        // Out-of-range paging is pulled in rather than rejected: a page size of 0 becomes 1, 500
        // becomes 200, and a page of 0 or below becomes 1.
        var pageSize = Math.Clamp(f.PageSize, 1, 200);
        var page = Math.Max(1, f.Page);

        // The query is only composed here; each filter below narrows it before it is run twice,
        // once for the heading and once for the page.
        var all = db.SaleReturns.AsNoTracking().Where(r => r.TenantId == actor.TenantId);
        if (own is { } o) all = all.Where(r => r.StaffId == o);
        if (f.From is { } from) all = all.Where(r => r.BusinessDate >= from);
        if (f.To is { } to) all = all.Where(r => r.BusinessDate <= to);
        if (f.SaleId is { } saleId) all = all.Where(r => r.SaleId == saleId);
        if (!string.IsNullOrWhiteSpace(f.Q))
        {
            // Numbers are matched in upper case and names in lower case, so a search of " ret-12 "
            // looks for "RET-12" in numbers and "ret-12" in customer names.
            var number = f.Q.Trim().ToUpperInvariant(); var name = f.Q.Trim().ToLowerInvariant();
            all = all.Where(r => r.Number.Contains(number) || r.SaleNumber!.Contains(number)
                || (db.Sales.Any(s => s.Id == r.SaleId && s.CustomerName.ToLower().Contains(name)))
                || (r.SaleId == null
                    && db.Customers.Any(c => c.Id == r.CustomerId && c.Name.ToLower().Contains(name))));
        }

        // The heading figures: returns count, what went back, and the cash that left the drawer.
        var day = await all.Select(r => new { r.Total, r.NetTotal, r.TaxTotal, r.RefundTender }).ToListAsync(ct);
        // The heading covers every matching return, not just the current page, so these rows are
        // loaded in full before paging.
        var count = day.Count;
        var back = day.Sum(a => a.Total);
        var net = day.Sum(a => a.NetTotal);
        var tax = day.Sum(a => a.TaxTotal);
        // Only cash refunds count as cash, and only customer-account tenders count toward the
        // account figure; other tenders appear only in the overall total.
        var cash = day.Where(a => a.RefundTender == Tender.Cash).Sum(a => a.Total);
        var account = day.Where(a => a.RefundTender.IsCustomerAccount()).Sum(a => a.Total);
        var summary = new ReturnsSummaryDto(count, back, net, tax, cash, account);

        // Newest first by posting time; lines are loaded because each summary shows a line count
        // and restock state.
        var rows = await all.OrderByDescending(r => r.PostedAtUtc).Skip((page - 1) * pageSize).Take(pageSize)
            .Include(r => r.Lines).ToListAsync(ct);

        // The total count is the full match count from the heading query, not the number of rows
        // on this page.
        return new ReturnListDto(await SummariesAsync(db, rows, ct), page, pageSize, day.Count, summary);
    }

    /// <summary>
    /// What came back in a fit state: every line sellable, every line damaged, or a mix.
    /// </summary>
    private static string Restocked(IReadOnlyCollection<SaleReturnLine> lines)
        => lines.All(l => l.RestockState == StockState.Sellable) ? "sellable"
            : lines.All(l => l.RestockState != StockState.Sellable) ? "damaged"
            : "mixed";

    /// <summary>
    /// One summary per return; customer and staff names are looked up in bulk for the rows passed in.
    /// </summary>
    internal static async Task<IReadOnlyList<ReturnSummaryDto>> SummariesAsync(
        IStoreDb db, IReadOnlyList<SaleReturn> returns, CancellationToken ct)
    {
        // Three bulk lookups replace a query per row. Sale-linked returns take the customer name
        // from the sale, others from the customer record, and any name not found becomes an empty
        // string.
        var saleIds = returns.Where(r => r.SaleId is not null).Select(r => r.SaleId!.Value).Distinct().ToList();
        var customers = await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.CustomerName, ct);
        var partyIds = returns.Where(r => r.SaleId is null && r.CustomerId is not null)
            .Select(r => r.CustomerId!.Value).Distinct().ToList();
        var parties = await db.Customers.AsNoTracking().Where(c => partyIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var staffIds = returns.Select(r => r.StaffId).Distinct().ToList();
        var staff = await db.Staff.AsNoTracking().Where(s => staffIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);
        // Restocked treats a return with no lines as sellable, because All is true over an empty
        // list.
        return returns.Select(r => new ReturnSummaryDto(r.Id, r.Number, r.SaleId, r.SaleNumber,
            r.BusinessDate, r.PostedAtUtc,
            r.SaleId is not null ? customers.GetValueOrDefault(r.SaleId.Value, string.Empty)
                : r.CustomerId is not null ? parties.GetValueOrDefault(r.CustomerId.Value, string.Empty) : string.Empty,
            (TenderDto)r.RefundTender, r.Total, r.Lines.Count, staff.GetValueOrDefault(r.StaffId, string.Empty), r.Reason, Restocked(r.Lines)))
            .ToList();
    }
}
