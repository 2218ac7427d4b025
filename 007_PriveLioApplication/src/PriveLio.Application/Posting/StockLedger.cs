using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>
/// The only door to stock. Issues take stock out, receipts take it in, and revaluations move its
/// value. Each call appends its movements (and lot moves) and moves the balance. Movements are
/// append-only: a reversal is a NEW movement, never an edit.
/// </summary>
public sealed class StockLedger(IStoreDb db, IClock clock)
{
    /// <summary>
    /// "Now" for the balances, movements and lots this ledger writes. When null, the live clock is used.
    /// </summary>
    public DateTime? At { get; set; }
    private DateTime Now => At ?? clock.UtcNow;

    // Whether each product rides WITH lots — consulted on every receive and issue, so one query per product, once.
    private readonly Dictionary<Guid, bool> _tracked = [];
    // The source number each movement reports as, remembered at Add (for the lot moves taken against it).
    private readonly Dictionary<Guid, string> _numbers = [];

    /// <summary>The balance that receives; created when first touched. Stock grows in whatever state is bought.</summary>
    public async Task<StockBalance> BalanceAsync(Guid tenantId, Guid locationId, Guid productId, StockState state, CancellationToken ct)
    {
        // The graph may already hold it (an earlier line on this same bill): the next write must see the last.
        var b = db.StockBalances.Local.SingleOrDefault(b => b.LocationId == locationId && b.ProductId == productId && b.State == state)
             ?? await db.StockBalances.SingleOrDefaultAsync(b => b.LocationId == locationId && b.ProductId == productId && b.State == state, ct);
        if (b == null)
        {
            b = new StockBalance { TenantId = tenantId, LocationId = locationId, ProductId = productId, State = state, UpdatedAtUtc = Now };
            db.StockBalances.Add(b);
        }
        return b;
    }

    /// <summary>
    /// Takes good stock out at average cost. It refuses to go negative. The movement value is the
    /// NEGATED cost, so the balance average is unchanged. <paramref name="unit"/> is the as-sold
    /// unit; movements are written in BASE. Lots are drawn earliest-expiring-first (FEFO), and
    /// <paramref name="taken"/> reports which lots went.
    /// </summary>
    public Task<decimal> IssueAsync(Actor actor, Guid locationId, Guid productId, string label, decimal qtyBase,
        MovementType type, MovementSource source, UnitSnapshot unit, CancellationToken ct, List<LotTake>? taken = null)
        => IssueFromAsync(actor, locationId, productId, StockState.Sellable, label, qtyBase, type, source, unit, ct,
            taken: taken);

    /// <summary>
    /// Takes stock out of the GIVEN state at average cost. It throws when the balance is short.
    /// Optional <paramref name="prefer"/> lots are drawn first, and the rest are drawn
    /// earliest-expiring-first.
    /// </summary>
    public async Task<decimal> IssueFromAsync(Actor actor, Guid locationId, Guid productId, StockState state, string label, decimal qtyBase,
        MovementType type, MovementSource source, UnitSnapshot unit, CancellationToken ct,
        IReadOnlyList<LotSpec>? prefer = null, List<LotTake>? taken = null)
    {
        var balance = await BalanceAsync(actor.TenantId, locationId, productId, state, ct);
        if (qtyBase > balance.QtyBase)
            throw new DomainException("stock.insufficient",
                $"Not enough stock of '{label}': {Qty.Format(balance.QtyBase)} available, {Qty.Format(qtyBase)} needed.",
                new Dictionary<string, object?> { ["productId"] = productId, ["available"] = balance.QtyBase, ["requested"] = qtyBase });

        var cost = Valuation.IssueCost(balance.QtyBase, balance.Value, qtyBase);
        balance.QtyBase -= qtyBase;
        balance.Value -= cost;                       // value per unit stays put; the total follows qty.
        balance.UpdatedAtUtc = Now;

        var m = Add(actor, locationId, productId, state, -qtyBase, -cost, type, source, unit);
        await TakeLotsAsync(actor, m, qtyBase, prefer, taken, ct);
        return cost;
    }

    /// <summary>
    /// Takes stock out at a given value instead of at average cost. Both the quantity and the value
    /// must be on hand.
    /// </summary>
    public async Task IssueValueAsync(Actor actor, Guid locationId, Guid productId, StockState state, string label,
        decimal qtyBase, decimal value, MovementType type, MovementSource source, UnitSnapshot unit,
        CancellationToken ct, IReadOnlyList<LotSpec>? prefer = null, List<LotTake>? taken = null)
    {
        var balance = await BalanceAsync(actor.TenantId, locationId, productId, state, ct);
        if (qtyBase > balance.QtyBase || value > balance.Value)
            throw new DomainException("stock.insufficient",
                $"Not enough stock of '{label}': {Qty.Format(balance.QtyBase)} available, {Qty.Format(qtyBase)} needed.",
                new Dictionary<string, object?> { ["productId"] = productId, ["available"] = balance.QtyBase, ["requested"] = qtyBase });

        balance.QtyBase -= qtyBase;
        balance.Value -= value;
        balance.UpdatedAtUtc = Now;

        var m = Add(actor, locationId, productId, state, -qtyBase, -value, type, source, unit);
        await TakeLotsAsync(actor, m, qtyBase, prefer, taken, ct);
    }

    /// <summary>
    /// Changes only the value of a bin that holds stock, through a value-only movement. It is
    /// refused when the bin is empty or when its value would drop below zero.
    /// </summary>
    public async Task RevalueAsync(Actor actor, Guid locationId, Guid productId, StockState state, string label,
        decimal value, MovementType type, MovementSource source, UnitSnapshot unit, CancellationToken ct)
    {
        Money.Exact(value, "stock value");
        if (value == 0)
        {
            return;
        }

        var balance = await BalanceAsync(actor.TenantId, locationId, productId, state, ct);
        if (balance.QtyBase <= 0 || balance.Value + value < 0)
        {
            throw new DomainException("stock.revalue_refused",
                $"The value of '{label}' cannot change by Rs {Money.Format(value)}: {Qty.Format(balance.QtyBase)} on hand worth Rs {Money.Format(balance.Value)}.",
                new Dictionary<string, object?> { ["productId"] = productId, ["onHand"] = balance.QtyBase, ["value"] = balance.Value, ["change"] = value });
        }

        balance.Value += value;
        balance.UpdatedAtUtc = Now;
        Add(actor, locationId, productId, state, 0, value, type, source, unit);
    }

    /// <summary>
    /// Takes stock IN at the value it came in at. Adding to the balance's quantity and value moves
    /// the bin's average. <paramref name="unit"/> is the as-bought unit; movements are in BASE.
    /// </summary>
    public async Task ReceiveAsync(Actor actor, Guid locationId, Guid productId, StockState state, decimal qtyBase, decimal value,
        MovementType type, MovementSource source, UnitSnapshot unit, CancellationToken ct,
        LotPlan? lots = null)
    {
        Qty.Positive(qtyBase, "quantity");
        Money.NonNegative(value, "stock value");
        var balance = await BalanceAsync(actor.TenantId, locationId, productId, state, ct);
        balance.QtyBase += qtyBase;
        balance.Value += value;
        balance.UpdatedAtUtc = Now;

        var m = Add(actor, locationId, productId, state, qtyBase, value, type, source, unit);
        await PutLotsAsync(actor, m, qtyBase, lots ?? LotPlan.NoDate, ct);
    }

    /// <summary>
    /// Draws the lots under an issue: first the preferred lots, then earliest-expiring-first, each to
    /// zero before the next. Any remainder the lots don't cover is first put on an undated repair
    /// lot and then taken from it.
    /// </summary>
    private async Task TakeLotsAsync(Actor actor, InventoryMovement m, decimal qty,
        IReadOnlyList<LotSpec>? prefer, List<LotTake>? taken, CancellationToken ct)
    {
        if (!await TracksLotsAsync(m.ProductId, ct)) return;
        var lots = await StockLots.AtAsync(db, m.LocationId, m.ProductId, m.State, ct);
        var left = qty;
        foreach (var want in prefer ?? [])
        {
            if (left <= 0) break;
            var lot = lots.FirstOrDefault(l => l.LotKey == want.Key && l.QtyBase > 0);
            if (lot != null) Take(lot, Math.Min(Math.Min(want.Qty, lot.QtyBase), left));
        }
        foreach (var lot in Lots.Fefo(lots.Where(l => l.QtyBase > 0)).ToList())
        {
            if (left <= 0) break;
            Take(lot, Math.Min(lot.QtyBase, left));
        }
        if (left > 0)
        {
            var lot = StockLots.FindOrAdd(db, actor.TenantId, actor.BranchId, m.LocationId, m.ProductId, m.State,
                                      null, null, m.BusinessDate, "lot_repair", null, Now, lots);
            lot.QtyBase += left;
            db.StockLotMoves.Add(new

            StockLotMove
            {
                Id = Ids.New(), TenantId = actor.TenantId, LotId = lot.Id, ProductId = m.ProductId,
                LocationId = m.LocationId, State = m.State, QtyBase = left, Type = null,
                SourceType = "lot_repair", SourceId = m.Id, SourceLineId = null, MovementId = null,
                OccurredAtUtc = Now, BusinessDate = m.BusinessDate
            });
            Take(lot, left);
        }
        void Take(StockLot lot, decimal amount)
        {
            lot.QtyBase -= amount;
            lot.UpdatedAtUtc = Now;
            AddLotMove(actor, lot, m, -amount);
            taken?.Add(new LotTake(lot.Id, lot.ExpiryDate, lot.BatchNo, amount));
            left -= amount;
        }
    }

    /// <summary>Puts a receipt's stock onto its planned lots. The rest rides the earliest lot when the plan asks for it, else an undated one.</summary>
    private async Task PutLotsAsync(Actor actor, InventoryMovement m, decimal qty,
        LotPlan plan, CancellationToken ct)
    {
        if (!await TracksLotsAsync(m.ProductId, ct)) return;
        var lots = await StockLots.AtAsync(db, m.LocationId, m.ProductId, m.State, ct);
        var left = qty;
        foreach (var spec in plan.Lots ?? [])
        {
            var amount = Math.Min(spec.Qty, left);
            if (amount <= 0) continue;
            var lot = StockLots.FindOrAdd(db, actor.TenantId, actor.BranchId, m.LocationId, m.ProductId, m.State,
                                      spec.ExpiryDate, spec.BatchNo, m.BusinessDate, m.SourceType, SourceNumber(m), Now, lots);
            lot.QtyBase += amount;
            lot.UpdatedAtUtc = Now;
            AddLotMove(actor, lot, m, amount);
            left -= amount;
        }
        if (left > 0)
        {
            var lot = (plan.Rest == LotRest.Earliest ? Lots.Fefo(lots.Where(l => l.QtyBase > 0)).FirstOrDefault() : null)
                      ?? StockLots.FindOrAdd(db, actor.TenantId, actor.BranchId, m.LocationId, m.ProductId, m.State,
                                         null, null, m.BusinessDate, m.SourceType, SourceNumber(m), Now, lots);
            lot.QtyBase += left;
            lot.UpdatedAtUtc = Now;
            AddLotMove(actor, lot, m, left);
        }
    }

    /// <summary>The source number a movement reports as, remembered when it was added.</summary>
    private string? SourceNumber(InventoryMovement m)
        => _numbers.GetValueOrDefault(m.Id);

    public async Task<bool> TracksLotsAsync(Guid productId, CancellationToken ct)
    {
        var inBatch = db.Products.Local.FirstOrDefault(p => p.Id == productId);
        if (inBatch != null) return inBatch.TrackExpiry && inBatch.Kind == ProductKind.Goods;
        if (!_tracked.TryGetValue(productId, out var yes))
        {
            yes = await db.Products.AsNoTracking()
                .Where(p => p.Id == productId)
                .Select(p => p.TrackExpiry && p.Kind == ProductKind.Goods)
                .SingleOrDefaultAsync(ct);
            _tracked[productId] = yes;
        }
        return yes;
    }

    private void AddLotMove(Actor actor, StockLot lot, InventoryMovement m, decimal qty)
        => db.StockLotMoves.Add(new StockLotMove
        {
            Id = Ids.New(), TenantId = actor.TenantId, LotId = lot.Id, ProductId = m.ProductId,
            LocationId = m.LocationId, State = m.State, QtyBase = qty, Type = m.Type,
            SourceType = m.SourceType, SourceId = m.SourceId, SourceLineId = m.SourceLineId,
            MovementId = m.Id, OccurredAtUtc = m.OccurredAtUtc, BusinessDate = m.BusinessDate
        });

    private InventoryMovement Add(Actor actor, Guid locationId, Guid productId, StockState state, decimal qty, decimal value,
                             MovementType type, MovementSource source, UnitSnapshot unit)
    {
        var m = new InventoryMovement
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId, LocationId = locationId,
            ProductId = productId, Type = type, State = state, QtyBase = qty, Value = value,
            UnitCode = unit.Code, UnitQty = unit.UnitQty, Factor = unit.Factor,
            SourceType = source.Type, SourceId = source.Id, SourceLineId = source.LineId,
            StaffId = actor.StaffId == Guid.Empty ? null : actor.StaffId, OccurredAtUtc = Now, BusinessDate = source.BusinessDate
        };
        _numbers[m.Id] = source.Number; // a lot move written later can still report its bill.
        db.InventoryMovements.Add(m);
        return m;
    }
}

public sealed class Audit(IStoreDb db, IClock clock)
{
    /// <summary>
    /// Appends an audit entry with the old and new values as JSON. If no reason is given and the
    /// actor has no staff id, the reason is the actor's staff name.
    /// </summary>
    public void Record(Actor? actor, Guid tenantId, string action, string entityType, Guid entityId,
        object? before = null, object? after = null, string? reason = null)
        => db.AuditEntries.Add(new PriveLio.Domain.Operations.AuditEntry
        {
            Id = Ids.New(), TenantId = tenantId, StaffId = actor?.StaffId,
            Action = action, EntityType = entityType, EntityId = entityId,
            OldValuesJson = before == null ? null : System.Text.Json.JsonSerializer.Serialize(before, Contracts.ApiJson.Options),
            NewValuesJson = after == null ? null : System.Text.Json.JsonSerializer.Serialize(after, Contracts.ApiJson.Options),
            Reason = reason ?? (actor != null && actor.StaffId == Guid.Empty ? actor.StaffName : null), AtUtc = clock.UtcNow
        });
}
