using PriveLio.Application.Fiscal;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Customer orders – "ورڈر بک". A commitment taken today, to be served later:
/// nothing is counted, stamped, dispatched or invoiced until the goods are
/// actually handed over, and none of the stock it claims leaves the shelf.
/// <para>
/// Tiered commitment, in the order the shop actually meets it: a quote prices
/// nothing and touches nothing; a holding slip (<see cref="HeldBillService"/>)
/// commits no stock either – its held flag withholds the lines from the till,
/// so the stock stays genuinely available while the customer decides; an order
/// places a claim on free stock; and delivery is an ordinary sale posting,
/// carrying the same approvals, the same tax and the same fiscal reporting as a
/// counter sale (<see cref="DeliverAsync"/> hands over <c>SaleService.PostAsync</c>).
/// </para>
/// Nothing here adds a ledger: the balance shown is the same 2100 control
/// account the party statement reads. A short hold lapses automatically
/// (<c>CustomerOrder.ReservationsHold</c>).
/// </summary>
public sealed class OrderService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly CommandGuard guard;
    private readonly Numbering numbering;
    private readonly SaleService sales;
    private readonly ILedgerQueries ledger;
    private readonly Outbox outbox;
    private readonly Audit audit;
    private readonly SalesPolicy policy;
    private readonly IClock clock;
    private readonly FiscalService fiscal;

    public OrderService(
        IStoreDb db,
        UnitOfWork uow,
        CommandGuard guard,
        Numbering numbering,
        SaleService sales,
        ILedgerQueries ledger,
        Outbox outbox,
        Audit audit,
        SalesPolicy policy,
        IClock clock,
        FiscalService fiscal)
    {
        this.db = db;
        this.uow = uow;
        this.guard = guard;
        this.numbering = numbering;
        this.sales = sales;
        this.ledger = ledger;
        this.outbox = outbox;
        this.audit = audit;
        this.policy = policy;
        this.clock = clock;
        this.fiscal = fiscal;
    }

    /// <summary>
    /// Record what the customer ordered, at today's prices, and hold whatever
    /// free stock there is for it until the hold date.
    /// </summary>
    public async Task<OrderDto> CreateAsync(Actor actor, CreateOrderRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        if (r.Lines is not { Count: > 0 })
            throw new DomainException("order.empty", "The order has no items.");
        var today = clock.BusinessDate(clock.UtcNow);
        if (r.ReserveUntil is { } hold && hold < today)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["reserveUntil"] = "The hold date cannot be in the past." });

        var lineIds = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var serviceTitle = await db.Products.AsNoTracking()
            .Where(p => lineIds.Contains(p.Id) && p.Kind == ProductKind.NonStock)
            .Select(p => p.Title).FirstOrDefaultAsync(ct);
        if (serviceTitle is not null)
            throw new DomainException("order.non_stock",
                $"'{serviceTitle}' is a service or charge: add it on the bill when the order is delivered.");

        // Price exactly as a sale would - catalogue price, the fuller tier for
        // this quantity, line discounts - so the quotation and the bill agree.
        var quote = await sales.QuoteAsync(actor, new QuoteRequest(r.CustomerId, null,
            r.Lines.Select(l => new SaleLineInput(l.ProductId, l.UnitId, l.Qty, l.ManualPrice, l.DiscountPercent)).ToList()), ct);

        var hash = RequestHash.Of(r);
        var id = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, "order.create", hash, ct) is { } done)
                return done;

            var customer = await db.Customers.AsNoTracking()
                .SingleAsync(c => c.Id == r.CustomerId && c.TenantId == actor.TenantId, ct);
            var t = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);

            var order = new CustomerOrder
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                BranchId = actor.BranchId,
                CustomerId = customer.Id,
                CustomerName = customer.Name,
                ReserveUntil = r.ReserveUntil ?? today.AddDays(policy.DefaultReservationDays),
                Notes = Clean(r.Notes),
                CreatedAtUtc = clock.UtcNow,
                CommandId = r.CommandId,
                StaffId = actor.StaffId,
                // Captured now so a later change of the shop's pricing mode
                // cannot silently change what an outstanding order costs.
                PricesIncludeTax = quote.PricesIncludeTax,
                Number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null, "customer_order", t.Code + "-OR", ct),
            };

            var orderedIds = quote.Lines.Select(l => l.ProductId).Distinct().ToList();
            var urduNames = await db.Products.AsNoTracking()
                .Where(p => orderedIds.Contains(p.Id) && p.UrduName != null)
                .ToDictionaryAsync(p => p.Id, p => p.UrduName!, ct);

            for (var i = 0; i < quote.Lines.Count; i++)
            {
                var l = quote.Lines[i];
                order.Lines.Add(new CustomerOrderLine
                {
                    Id = Ids.New(),
                    OrderId = order.Id,
                    LineNo = i + 1,
                    ProductId = l.ProductId,
                    ProductUnitId = l.UnitId,
                    Sku = l.Sku,
                    Description = l.Description,
                    // A snapshot: a later rename in the product record must
                    // not rewrite this order.
                    UrduName = urduNames.GetValueOrDefault(l.ProductId) is { } u && !string.IsNullOrWhiteSpace(u)
                        ? u.Trim() : null,
                    UnitCode = l.UnitCode,
                    Factor = l.Factor,
                    UnitPrice = l.UnitPrice,
                    DiscountPercent = r.Lines[i].DiscountPercent,
                    OrderedBaseQty = l.BaseQty,
                    Note = Clean(r.Lines[i].Note),
                });
            }

            db.CustomerOrders.Add(order);
            // A held bill that has become an order is no longer a handover:
            // the commitment has moved to the order, recorded both ways.
            await HeldBillService.CloseAsync(db, r.HeldBillId, actor.BranchId, "ordered",
                order.Id, order.Number, clock.UtcNow, ct);
            await ReserveFreeStockAsync(actor, order, today, ct);

            audit.Record(actor, actor.TenantId, "order.create", "customer_order", order.Id,
                null, new { order.Number, order.CustomerName, order.Lines.Count }, null);
            await outbox.AddAsync(actor, "customer_order.created", "customer_order", order.Id,
                EventPayload(order, await TaxRatesAsync([order], ct)), ct, 1);
            guard.Record(actor, r.CommandId, "order.create", hash, "customer_order", order.Id);
            return order.Id;
        }, ct);

        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Renew what the order holds, without delivering anything: set a new hold
    /// date, or, with none given, restart a lapsed hold for the default period,
    /// then claim free stock again.
    /// </summary>
    public async Task<OrderDto> ReserveAsync(Actor actor, Guid id, ReserveOrderRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        var today = clock.BusinessDate(clock.UtcNow);
        await uow.WriteAsync(async () =>
        {
            var order = await LoadAsync(actor, id, ct);
            RequireOpen(order);
            if (r.ReserveUntil is { } hold)
            {
                if (hold < today)
                    throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                        new Dictionary<string, object?> { ["reserveUntil"] = "The hold date cannot be in the past." });
                order.ReserveUntil = hold;
            }
            else if (!order.ReservationsHold(today))
                order.ReserveUntil = today.AddDays(policy.DefaultReservationDays);
            await ReserveFreeStockAsync(actor, order, today, ct);
            order.Version++;
            await outbox.AddAsync(actor, "customer_order.updated", "customer_order", order.Id,
                EventPayload(order, await TaxRatesAsync([order], ct)), ct, order.Version);
            return true;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Hand part or all of the order over now: an ordinary posted sale for the
    /// taken quantities, reported like any counter sale, and applied against
    /// the order (stock released only after the sale's own checks pass –
    /// <c>SaleService.PostAsync</c>'s <c>orderId</c> contract).
    /// </summary>
    public async Task<SaleDto> DeliverAsync(Actor actor, Guid id, DeliverOrderRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        if (r.Lines is not { Count: > 0 } || r.Lines.All(l => l.Qty == 0))
            throw new DomainException("order.nothing_to_deliver", "Choose what the customer is taking now.");

        var saleId = await uow.WriteAsync(async () =>
        {
            if (await db.Sales.AsNoTracking().Where(s => s.CommandId == r.CommandId).Select(s => (Guid?)s.Id).SingleOrDefaultAsync(ct) is { } done)
                return done;                                    // a retried delivery command returns its own sale

            var order = await LoadAsync(actor, id, ct);
            RequireOpen(order);

            var picked = new List<(CustomerOrderLine Line, decimal Qty)>();
            foreach (var input in r.Lines.Where(l => l.Qty != 0))
            {
                var line = order.Lines.SingleOrDefault(l => l.Id == input.OrderLineId)
                    ?? throw new DomainException("order.unknown_line", "That line is not on this order.");
                var taken = (Qty.Positive(input.Qty, "quantity") + picked.Where(p => p.Line == line).Sum(p => p.Qty)) * line.Factor;
                if (taken > line.OpenBaseQty)
                    throw new DomainException("order.exceeds_open",
                        $"Only {Qty.Format(line.OpenBaseQty / line.Factor)} {line.UnitCode} of '{line.Description}' are still to deliver.",
                        new Dictionary<string, object?> { ["orderLineId"] = line.Id, ["open"] = line.OpenBaseQty / line.Factor });
                picked.Add((line, input.Qty));
            }

            var sale = await sales.PostAsync(actor, new PostSaleRequest(r.CommandId, r.CounterId, order.CustomerId, null,
                picked.Select(p => new SaleLineInput(p.Line.ProductId, p.Line.ProductUnitId, p.Qty, null, p.Line.DiscountPercent)).ToList(),
                r.Payments, r.CashTendered, $"Delivery for order {order.Number}",
                AcceptCreditWarning: r.AcceptCreditWarning, CreditApprovalId: r.CreditApprovalId,
                AcceptExpiryWarning: r.AcceptExpiryWarning, ExpiryApprovalId: r.ExpiryApprovalId),
                orderId: order.Id,
                orderLines: picked.Select(p => p.Line).ToList(), ct);

            foreach (var (line, qty) in picked)
            {
                var baseQty = qty * line.Factor;
                line.DeliveredBaseQty += baseQty;
                line.ReservedBaseQty = Math.Max(0m, line.ReservedBaseQty - baseQty);
            }
            Settle(order);
            order.Version++;
            await outbox.AddAsync(actor, "customer_order.updated", "customer_order", order.Id,
                EventPayload(order, await TaxRatesAsync([order], ct)), ct, order.Version);
            return sale.Id;
        }, ct);

        // A delivery is an ordinary posted sale and never a return: report it like one.
        await fiscal.ReportAfterPostingAsync(saleId, null);
        return await sales.PostedAsync(actor, saleId, ct);
    }

    /// <summary>
    /// Cancel what the customer no longer wants: a part cancellation closes
    /// those quantities (delivered stays delivered); without lines it takes
    /// everything open away. Always with a reason.
    /// </summary>
    public async Task<OrderDto> CancelAsync(Actor actor, Guid id, CancelOrderRequest r, CancellationToken ct)
    {
        actor.Require("order.cancel");
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["reason"] = "Say why (customer changed mind, item discontinued…)." });

        await uow.WriteAsync(async () =>
        {
            var order = await LoadAsync(actor, id, ct);
            RequireOpen(order);

            var pick = r.Lines is { Count: > 0 }
                ? r.Lines.Where(l => l.Qty != 0).Select(l =>
                {
                    var line = order.Lines.SingleOrDefault(x => x.Id == l.OrderLineId)
                        ?? throw new DomainException("order.unknown_line", "That line is not on this order.");
                    return (line, Qty: Qty.Positive(l.Qty, "quantity") * line.Factor);
                }).ToList()
                : order.Lines.Where(l => l.OpenBaseQty > 0)
                    .Select(l => (line: l, Qty: l.OpenBaseQty)).ToList();
            // Whole-order cancellation always takes what is open: the whole
            // point of pressing it is to stop waiting on those.
            foreach (var (line, qty) in pick)
            {
                if (qty > line.OpenBaseQty)
                    throw new DomainException("order.exceeds_open",
                        $"Only {Qty.Format(line.OpenBaseQty / line.Factor)} {line.UnitCode} of '{line.Description}' are open.");
                line.CancelledBaseQty += qty;
                line.ReservedBaseQty = Math.Min(line.ReservedBaseQty, line.OpenBaseQty);
            }

            Settle(order);
            order.Version++;
            audit.Record(actor, actor.TenantId, "order.cancel", "customer_order", order.Id,
                null, new { order.Number, Reason = r.Reason.Trim(), order.Status }, null);
            await outbox.AddAsync(actor, "customer_order.updated", "customer_order", order.Id,
                EventPayload(order, await TaxRatesAsync([order], ct)), ct, order.Version);
            return true;
        }, ct);

        return await GetAsync(actor, id, ct);
    }

    public async Task<OrderDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("sale.post");
        var order = await db.CustomerOrders.AsNoTracking().Include(o => o.Lines)
                        .SingleOrDefaultAsync(o => o.Id == id && o.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Order", id);
        var deliveries = await db.Sales.AsNoTracking().Where(s => s.OrderId == id)
            .OrderBy(s => s.PostedAtUtc).Select(s => s.Number).ToListAsync(ct);
        var advance = -await ledger.PartyBalanceAsync("2100", order.CustomerId, ct);
        return ToDto(order, deliveries, advance, clock.BusinessDate(clock.UtcNow),
            await TaxRatesAsync([order], ct));
    }

    /// <summary>
    /// Tax rate of each product on the orders. The lines keep no rate of their
    /// own: a customer needs to see the tax part of an <em>exclusive</em>-mode
    /// charge, not only the gross.
    /// </summary>
    private Task<IReadOnlyDictionary<Guid, decimal>> TaxRatesAsync(
        IReadOnlyList<CustomerOrder> orders, CancellationToken ct) => TaxRatesAsync(db, orders, ct);

    internal static async Task<IReadOnlyDictionary<Guid, decimal>> TaxRatesAsync(
        IStoreDb db, IReadOnlyList<CustomerOrder> orders, CancellationToken ct)
    {
        var ids = orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct().ToList();
        return await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.TaxRate != 0)
            .ToDictionaryAsync(p => p.Id, p => p.TaxRate, ct);
    }

    public async Task<IReadOnlyList<OrderDto>> ListAsync(Actor actor, string status, Guid? customerId, CancellationToken ct)
    {
        actor.Require("sale.post");
        IQueryable<CustomerOrder> q = db.CustomerOrders.AsNoTracking().Include(o => o.Lines)
            .Where(o => o.TenantId == actor.TenantId);
        q = status switch
        {
            "" or null or "open" => q.Where(o => o.Status == OrderStatus.Open),
            "all" => q,
            "completed" => q.Where(o => o.Status == OrderStatus.Completed),
            "cancelled" => q.Where(o => o.Status == OrderStatus.Cancelled),
            _ => throw new DomainException("validation.failed", "Unknown status.",
                new Dictionary<string, object?> { ["status"] = "Use open, completed, cancelled or all." }),
        };
        if (customerId is { } cid) q = q.Where(o => o.CustomerId == cid);
        var orders = await q.OrderByDescending(o => o.CreatedAtUtc).Take(200).ToListAsync(ct);
        var today = clock.BusinessDate(clock.UtcNow);
        var rates = await TaxRatesAsync(orders, ct);
        var result = new List<OrderDto>(orders.Count);
        foreach (var o in orders)
            result.Add(ToDto(o, Array.Empty<string>(), -await ledger.PartyBalanceAsync("2100", o.CustomerId, ct),
                today, rates));
        return result;
    }

    /// <summary>
    /// Put booked quantities into the committed column, so the commitments
    /// together can never claim more than is on the shelf. Stock already
    /// committed to other, still-current reservations is set aside first:
    /// mirroring only our own claim onto the shelf would show the same units as
    /// free to the till, to every other order and to <c>ReserveFreeStockAsync</c>
    /// itself.
    /// </summary>
    private async Task ReserveFreeStockAsync(Actor actor, CustomerOrder order, DateOnly today, CancellationToken ct)
    {
        var productIds = order.Lines.Select(l => l.ProductId).Distinct().ToList();
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);

        var bal = await ShopFloor.SellableAsync(db, settings.DefaultLocationId, productIds, ct);
        var onHand = bal.ToDictionary(b => b.Key, b => b.Value.QtyBase);
        var heldElsewhere = await Reservations.HeldAsync(db, actor.TenantId, productIds, order.Id, today, ct);

        // Free is what is on hand less what other current holds claim; the
        // lines take from it in line order.
        var free = productIds.ToDictionary(p => p,
            p => onHand.GetValueOrDefault(p) - heldElsewhere.GetValueOrDefault(p));
        foreach (var l in order.Lines.OrderBy(l => l.LineNo))
        {
            var want = Math.Min(l.OpenBaseQty, free[l.ProductId]);
            l.ReservedBaseQty = Math.Max(0, want);
            free[l.ProductId] -= l.ReservedBaseQty;
        }
    }

    private async Task<CustomerOrder> LoadAsync(Actor actor, Guid id, CancellationToken ct) =>
        await db.CustomerOrders.Include(o => o.Lines)
            .SingleOrDefaultAsync(o => o.Id == id && o.TenantId == actor.TenantId, ct)
        ?? throw new NotFoundException("Order", id);

    private static void RequireOpen(CustomerOrder order)
    {
        if (order.Status != OrderStatus.Open)
            throw new DomainException("order.closed", $"{order.Number} is {order.Status.ToString().ToLowerInvariant()}.");
    }

    /// <summary>
    /// Everything taken or cancelled → completed (these lines sold) or
    /// cancelled (nothing sold at all); either way nothing is held for it.
    /// </summary>
    private static void Settle(CustomerOrder order)
    {
        if (order.Lines.All(l => l.OpenBaseQty == 0))
        {
            order.Status = order.Lines.Any(l => l.DeliveredBaseQty > 0) ? OrderStatus.Completed : OrderStatus.Cancelled;
            foreach (var l in order.Lines) l.ReservedBaseQty = 0;
        }
    }

    private static decimal Value(CustomerOrderLine l, decimal baseQty, IReadOnlyDictionary<Guid, decimal> rates,
        bool pricesIncludeTax)
    {
        if (baseQty <= 0) return 0m;
        // The price the customer agreed, with the line's discount – not a live
        // re-quote. The tax split uses the pricing mode stored with the order.
        return LineCalculator.Calculate(baseQty / l.Factor, l.UnitPrice,
            new LineDiscount(l.DiscountPercent, null), rates.GetValueOrDefault(l.ProductId),
            pricesIncludeTax).Total;
    }

    private static OrderDto ToDto(CustomerOrder o, IReadOnlyList<string> deliveries, decimal advance,
        DateOnly today, IReadOnlyDictionary<Guid, decimal> rates)
    {
        var lapsed = o.Status == OrderStatus.Open && o.ReserveUntil is { } d && d < today;
        var lines = o.Lines.OrderBy(l => l.LineNo).Select(l => new OrderLineDto(
            l.Id, l.LineNo, l.ProductId, l.ProductUnitId, l.Sku, l.Description,
            l.UnitCode, l.Factor, l.UnitPrice, l.DiscountPercent,
            l.OrderedBaseQty, l.DeliveredBaseQty,
            lapsed ? 0 : l.ReservedBaseQty,   // a held promise that lapsed holds nothing
            l.CancelledBaseQty,
            lapsed ? l.OpenBaseQty : l.AwaitingBaseQty,
            l.OpenBaseQty,                   // still owed, regardless of whether it is ready
            Value(l, l.OpenBaseQty, rates, o.PricesIncludeTax), l.Note,
            rates.GetValueOrDefault(l.ProductId), l.UrduName)).ToList();
        return new OrderDto(
            o.Id, o.Number, o.CustomerId, o.CustomerName, o.Status.ToString().ToLowerInvariant(),
            o.ReserveUntil, lapsed, o.Notes, o.CreatedAtUtc,
            o.Lines.Sum(l => Value(l, l.OrderedBaseQty, rates, o.PricesIncludeTax)),
            o.Lines.Sum(l => Value(l, l.DeliveredBaseQty, rates, o.PricesIncludeTax)),
            lines.Sum(l => l.OpenValue),
            advance, lines, deliveries, o.Version);
    }

    /// <summary>
    /// The orders changefeed payload (<c>customer_order.created</c>/<c>updated</c>)
    /// – identical shape from every write site (<see cref="CreateAsync"/>,
    /// <see cref="ReserveAsync"/>, <see cref="DeliverAsync"/>, <see cref="CancelAsync"/>)
    /// so a mirroring branch always sees the same row. Reads nothing beyond
    /// what the caller already has.
    /// </summary>
    internal static object EventPayload(CustomerOrder o, IReadOnlyDictionary<Guid, decimal> rates) => new
    {
        o.Id, o.Number, o.CustomerId, o.Status,
        o.ReserveUntil,
        Lines = o.Lines.OrderBy(l => l.LineNo).Select(l => new
        {
            l.Id, l.ProductId,
            l.OrderedBaseQty, l.ReservedBaseQty, l.DeliveredBaseQty, l.CancelledBaseQty,
            l.UnitPrice, l.Description, l.UnitCode, l.Factor, l.DiscountPercent,
            OpenBaseQty = l.OpenBaseQty,
            OpenValue = Value(l, l.OpenBaseQty, rates, o.PricesIncludeTax),
            l.ProductUnitId, l.Sku,
        }),
        o.CustomerName, o.CreatedAtUtc, o.PricesIncludeTax, o.StaffId, o.CommandId,
        OrderedValue = o.Lines.Sum(l => Value(l, l.OrderedBaseQty, rates, o.PricesIncludeTax)),
        DeliveredValue = o.Lines.Sum(l => Value(l, l.DeliveredBaseQty, rates, o.PricesIncludeTax)),
        OpenValue = o.Lines.Sum(l => Value(l, l.OpenBaseQty, rates, o.PricesIncludeTax)),
    };

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
