/*
 * Creates, closes, reads and lists purchase orders, and keeps each order's quantities in eaches.
 * CreateAsync and CloseAsync change data inside uow.WriteAsync, write an outbox event in the same
 * unit, and then re-read the order through GetAsync to build the result. Receive and State are
 * internal static helpers that work on an order that is already loaded, with no database access.
 * Receive updates received quantities, billed value and status, and State derives the outstanding
 * value. ToDto turns each line's eaches back into ordering units to compare what was billed with
 * what arrived.
 */
using PriveLio.Domain.Sales;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>What the supplier is owed for a <i>whole case</i> is not what the case is worth once eight of its
/// twenty-four have arrived. The open bill is worked out in eaches, so receipts partway through and closing the
/// order short can neither lose money nor double it.</summary>
public sealed class PurchaseOrderService(IStoreDb db, UnitOfWork uow, CommandGuard guard,
    Numbering numbering, Outbox outbox, Audit audit, IClock clock)
{
    public async Task<PurchaseOrderDto> CreateAsync(Actor actor, CreatePurchaseOrderRequest r, CancellationToken ct)
    {
        actor.Require("purchase.post");
        var hash = RequestHash.Of(r);
        var id = await uow.WriteAsync(async () =>
        {
            // A repeated CommandId returns the id recorded the first time, so a retried request
            // does not create a second order. The hash is passed so the guard can compare the
            // replayed request with the one it recorded.
            if (await guard.ExistingResultAsync(r.CommandId, "purchase_order.create", hash, ct) is { } done) return done;

            if (r.Lines is not { Count: > 0 }) throw new DomainException("purchase_order.empty", "Add at least one item to the order.");

            var supplier = await db.Suppliers.AsNoTracking().SingleOrDefaultAsync(s => s.Id == r.SupplierId && s.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException(nameof(Supplier), r.SupplierId);
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);

            // Products are fetched once per distinct id and only within the actor's tenant. A line
            // whose product is missing or belongs to another tenant fails in the loop below with
            // NotFoundException.
            var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products.AsNoTracking().Include(p => p.Units)
                .Where(p => p.TenantId == actor.TenantId && ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

            var today = clock.BusinessDate(clock.UtcNow);
            var order = new PurchaseOrder
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                SupplierId = supplier.Id, SupplierName = supplier.Name, OrderDate = today,
                ExpectedDate = r.ExpectedDate, Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim(),
                CreatedAtUtc = clock.UtcNow, StaffId = actor.StaffId, CommandId = r.CommandId,
            };
            // The sequence is keyed by tenant, branch and "purchase_order", and the prefix comes
            // from the branch code, so a branch coded MAIN gives numbers prefixed "MAIN-PO".
            order.Number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null, "purchase_order", $"{branch.Code}-PO", ct);

            var lineNo = 0;
            foreach (var input in r.Lines)
            {
                var product = products.GetValueOrDefault(input.ProductId) ?? throw new NotFoundException(nameof(Product), input.ProductId);
                NonStockItems.RequireStocked(product, "ordered from a supplier");
                var unit = product.Units.SingleOrDefault(u => u.Id == input.UnitId)
                    ?? throw new DomainException("uom.unknown", $"That unit does not belong to '{product.DisplayName}'.");
                if (!unit.IsPurchasable) throw new DomainException("uom.not_purchasable", $"'{product.DisplayName}' is not bought in {unit.Name}.");

                // Qty and UnitCost are in the chosen unit, and OrderedBaseQty is in eaches. State
                // and ToDto divide eaches by Factor, so 2 cases with a Factor of 24 should be
                // stored as 48.
                order.Lines.Add(new PurchaseOrderLine
                {
                    Id = Ids.New(), OrderId = order.Id, LineNo = ++lineNo,
                    ProductId = product.Id, ProductUnitId = unit.Id, Sku = product.Sku, Description = product.DisplayName,
                    UnitCode = unit.Code, Factor = unit.FactorToBase,
                    Qty = Qty.Positive(input.Qty, "quantity"),
                    OrderedBaseQty = UnitConversion.ToBase(input.Qty, unit, product.AllowFractionalBase),
                    UnitCost = Money.NonNegative(input.UnitCost, "unit cost"),
                });
            }

            db.PurchaseOrders.Add(order);
            // State is built after every line is added so the event can carry a per-line and total
            // OutstandingValue. OrderedValue is rounded line by line before it is summed, the same
            // way ToDto does it.
            var s = State(order);
            var lineStates = s.Lines.ToDictionary(l => l.Id);

            await outbox.AddAsync(actor, "purchase_order.created", "purchase_order", order.Id, new
            {
                order.Id, order.Number, order.SupplierId, order.OrderDate, order.ExpectedDate,
                Lines = order.Lines.Select(l => new
                {
                    l.Id, l.ProductId, l.UnitCode, l.Qty, l.OrderedBaseQty, l.UnitCost,
                    l.Description, l.Factor, l.ReceivedBaseQty, l.CancelledBaseQty, l.OutstandingBaseQty,
                    OutstandingValue = lineStates[l.Id].OutstandingValue,
                    l.ProductUnitId, l.Sku,
                }),
                Status = s.Status, OrderedValue = order.Lines.Sum(l => Money.Round(l.Qty * l.UnitCost)), s.OutstandingValue,
                order.Notes, StaffId = order.StaffId, actor.StaffName, order.CommandId,
            }, ct, aggregateVersion: 1);

            // The command is recorded inside the same write unit as the order, so both commit
            // together or neither does.
            guard.Record(actor, r.CommandId, "purchase_order.create", hash, "purchase_order", order.Id);
            return order.Id;
        }, ct);

        // The result is read back through GetAsync, so the caller also needs stock.view and
        // cost.view as well as purchase.post.
        return await GetAsync(actor, id, ct);
    }

    public async Task<PurchaseOrderDto> CloseAsync(Actor actor, Guid id, ClosePurchaseOrderRequest r, CancellationToken ct)
    {
        actor.Require("purchase.post");
        // The reason is checked before any database work, and a blank or whitespace-only reason is
        // rejected.
        if (string.IsNullOrWhiteSpace(r.Reason)) throw new DomainException("purchase_order.reason_required", "Say why the rest will not come (e.g. discontinued, supplier cancelled).");

        await uow.WriteAsync(async () =>
        {
            var order = await db.PurchaseOrders.Include(o => o.Lines).SingleOrDefaultAsync(o => o.Id == id && o.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Purchase order", id);
            // Only Open and PartlyReceived orders can be closed, so closing twice fails instead of
            // cancelling quantities again.
            if (order.Status is PurchaseOrderStatus.Received or PurchaseOrderStatus.Closed or PurchaseOrderStatus.Cancelled)
                throw new DomainException("purchase_order.closed", $"{order.Number} is already {order.Status.ToString().ToLowerInvariant()}.");

            // Whatever is still due moves into the cancelled quantity. For example, with 24
            // ordered and 8 received, 16 eaches are cancelled, which leaves nothing outstanding.
            foreach (var l in order.Lines) l.CancelledBaseQty += l.OutstandingBaseQty;
            // Closed with nothing received counts as cancelled; closed part-way is a receipt short.
            order.Status = order.Lines.Any(l => l.ReceivedBaseQty > 0) ? PurchaseOrderStatus.Closed : PurchaseOrderStatus.Cancelled;
            order.CloseReason = r.Reason.Trim();
            // The bumped version becomes the event's aggregateVersion. Creation uses 1, and
            // Receive also increments the version.
            order.Version++;

            audit.Record(actor, actor.TenantId, "purchase_order.close", "purchase_order", order.Id,
                null, new { order.Number, order.Status, order.CloseReason });
            // State is taken after the cancellation, so the event's OutstandingValue reflects the
            // order as closed.
            var o = State(order);
            await outbox.AddAsync(actor, "purchase_order.closed", "purchase_order", order.Id, new
            {
                order.Id, order.Number, order.Status, order.CloseReason, OutstandingValue = o.OutstandingValue, Lines = o.Lines,
            }, ct, aggregateVersion: order.Version);
            return true;
        }, ct);

        return await GetAsync(actor, id, ct);
    }

    public async Task<PurchaseOrderDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        var order = await db.PurchaseOrders.AsNoTracking().Include(o => o.Lines)
            .SingleOrDefaultAsync(o => o.Id == id && o.TenantId == actor.TenantId, ct) ?? throw new NotFoundException("Purchase order", id);
        // Only posted receipts are listed, oldest posting first, and only their numbers are
        // returned.
        var receipts = await db.PurchaseReceipts.AsNoTracking()
            .Where(p => p.PurchaseOrderId == id && p.Status == DocumentStatus.Posted)
            .OrderBy(p => p.PostedAtUtc).Select(p => p.Number).ToListAsync(ct);
        return ToDto(order, receipts);
    }

    public async Task<IReadOnlyList<PurchaseOrderDto>> ListAsync(Actor actor, string status, Guid? supplierId, CancellationToken ct)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        var q = db.PurchaseOrders.AsNoTracking().Include(o => o.Lines).Where(o => o.TenantId == actor.TenantId);
        // Any status other than "all", including null, limits the list to Open and PartlyReceived
        // orders.
        if (status != "all") q = q.Where(o => o.Status == PurchaseOrderStatus.Open || o.Status == PurchaseOrderStatus.PartlyReceived);
        if (supplierId is { } sid) q = q.Where(o => o.SupplierId == sid);
        // At most the 200 most recently created orders are returned, and list DTOs carry no
        // receipt numbers.
        return (await q.OrderByDescending(o => o.CreatedAtUtc).Take(200).ToListAsync(ct)).Select(o => ToDto(o)).ToList();
    }

    /// <summary>Records what a receipt brought against its order, in eaches, along with the value of the goods billed by it.</summary>
    internal static void Receive(PurchaseOrder order, PurchaseOrderLine line, decimal baseQty, decimal freeBaseQty,
        decimal net, string productName)
    {
        // Receiving exactly the outstanding quantity is allowed, while anything more is rejected
        // with both figures in the error data. The order and line are only changed in memory, and
        // saving them is left to the caller.
        if (baseQty > line.OutstandingBaseQty)
            throw new DomainException("purchase_order.over_received",
                $"'{productName}': {Qty.Format(line.OutstandingBaseQty)} still outstanding on {order.Number}, {Qty.Format(baseQty)} received. Put the extra on its own line, not against the order.",
                new Dictionary<string, object?> { ["outstanding"] = line.OutstandingBaseQty, ["received"] = baseQty });
        line.ReceivedBaseQty += baseQty;
        line.FreeReceivedBaseQty += freeBaseQty;
        line.BilledValue += net;
        // The order becomes Received only when every line has nothing outstanding. Any other
        // receipt leaves it PartlyReceived, even if the other lines are still untouched.
        order.Status = order.Lines.All(l => l.OutstandingBaseQty == 0)
            ? PurchaseOrderStatus.Received : PurchaseOrderStatus.PartlyReceived;
        order.Version++;
    }

    internal static PurchaseOrderState State(PurchaseOrder o)
    {
        // Outstanding value is eaches divided by Factor times UnitCost, rounded per line. For
        // example, 16 eaches left on a line with a Factor of 24 at 48.00 per case gives 16 / 24 ×
        // 48 = 32.00.
        var lines = o.Lines.OrderBy(l => l.LineNo)
            .Select(l => new PurchaseOrderLineState(l.Id, l.ReceivedBaseQty, l.CancelledBaseQty, l.OutstandingBaseQty,
                Money.Round(l.OutstandingBaseQty / l.Factor * l.UnitCost))).ToList();
        return new PurchaseOrderState(o.Id, o.Number, Status(o.Status), lines.Sum(l => l.OutstandingValue), lines);
    }

    private static PurchaseOrderDto ToDto(PurchaseOrder o, IReadOnlyList<string>? receipts = null)
    {
        var lines = o.Lines.OrderBy(l => l.LineNo).Select(l =>
        {
            var orderedValue = Money.Round(l.Qty * l.UnitCost);
            // Free eaches are left out of the goods value because they were not billed. For
            // example, with 24 received, 0 free, a Factor of 24 and a cost of 48.00, the goods
            // value is 48.00, and a billed value of 50.00 gives a difference of 2.00.
            var invoicedGoodsValue = Money.Round((l.ReceivedBaseQty - l.FreeReceivedBaseQty) / l.Factor * l.UnitCost);
            var difference = l.BilledValue - invoicedGoodsValue;
            // The checks run in order: nothing received, then a billing difference, then eaches
            // still due. So a line that is partly received with a price gap shows as
            // price_differs.
            var state = l.ReceivedBaseQty == 0 ? "not_received" : difference != 0 ? "price_differs"
                : l.OutstandingBaseQty > 0 ? "partly_received" : "matched";
            return new PurchaseOrderLineDto(l.Id, l.LineNo, l.ProductId, l.ProductUnitId, l.Sku, l.Description, l.UnitCode,
                l.Factor, l.Qty, l.UnitCost, l.OrderedBaseQty, l.ReceivedBaseQty, l.CancelledBaseQty, l.OutstandingBaseQty,
                orderedValue, invoicedGoodsValue, l.BilledValue, difference, state);
        }).ToList();
        // The order's outstanding total recomputes the same per-line formula as State from the DTO
        // lines.
        return new PurchaseOrderDto(o.Id, o.Number, o.SupplierId, o.SupplierName, Status(o.Status), o.OrderDate,
            o.ExpectedDate, o.Notes, o.CloseReason, lines.Sum(l => l.OrderedValue), lines.Sum(l => l.Billed),
            lines.Sum(l => Money.Round(l.Outstanding / l.Factor * l.UnitCost)), receipts ?? [], o.Version, lines);
    }

    /// <summary>
    /// PartlyReceived is spelled out in snake case, and every other status is its enum name in
    /// lower case.
    /// </summary>
    private static string Status(PurchaseOrderStatus s) => s == PurchaseOrderStatus.PartlyReceived
        ? "partly_received" : s.ToString().ToLowerInvariant();
}
