/*
 * Keeps the places of a branch where stock is held and moves stock between them at cost. Adding a
 * place and posting a transfer each run their writes inside one `uow.WriteAsync` call, then read
 * the result back through the listing code. A transfer first asks `CommandGuard` whether the
 * command id was already handled, then validates and numbers the transfer. For each line it issues
 * stock out of one place and receives the same quantity, value and lots into the other, and
 * finally queues an outbox event and records the command. Reading transfers needs `cost.view`,
 * while posting only hides the values from actors who lack it.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>Shifting stock between places of the same shop.</summary>
/// <remarks>
/// A transfer is two movements — out of one place, into another — valued at what was
/// really paid, because a move must not create profit.
/// </remarks>
public sealed class TransferService
{
    /// <summary>
    /// Each collaborator is set once by the constructor and shared by all the methods below.
    /// </summary>
    private IStoreDb db;
    private UnitOfWork uow;
    private CommandGuard guard;
    private Numbering numbering;
    private StockLedger stock;
    private Outbox outbox;
    private Audit audit;
    private IClock clock;

    public TransferService(
        IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering,
        StockLedger stock, Outbox outbox, Audit audit, IClock clock)
    {

        this.db = db;
        this.uow = uow;
        this.guard = guard;
        this.numbering = numbering;
        this.stock = stock;
        this.outbox = outbox;
        this.audit = audit;
        this.clock = clock;
    }

    /// <summary>Every place in the shop, with how many items are in each.</summary>
    public async Task<IReadOnlyList<LocationDto>> LocationsAsync(
        Actor actor, CancellationToken ct)
    {
        actor.Require("stock.view");

        // `SingleAsync` expects exactly one settings row and throws if there is none or more than
        // one; the row is only used to flag the default place.
        StoreSettings settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        List<Location> all = await db.Locations.AsNoTracking()
            .Where(l => l.BranchId == actor.BranchId)
            .OrderBy(l => l.Code)
            .ToListAsync(ct);

        // How many items are in each place, so a cashier moving stock can see where it is.
        var values = await db.StockBalances.AsNoTracking()
            .GroupBy(b => b.LocationId)
            .Select(g => new
            {
                g.Key,
                Items = g.Count(b => b.QtyBase != 0)
            })
            .ToListAsync(ct);

        // Places with no balance rows get a count of 0, any kind other than ShopFloor is reported
        // as "warehouse", and only the place matching `DefaultLocationId` is flagged as default.
        return all.Select(l => new LocationDto(
            l.Id, l.Code, l.Name, l.Kind == LocationKind.ShopFloor ? "shop_floor" : "warehouse",
            l.Id == settings.DefaultLocationId,
            values.FirstOrDefault(v => v.Key == l.Id)?.Items ?? 0)).ToList();
    }

    /// <summary>Add a place stock can be kept in.</summary>
    public async Task<LocationDto> AddLocationAsync(
        Actor actor, AddLocationRequest r, CancellationToken ct)
    {
        actor.Require("stock.adjust");

        // Checked before the unit of work starts, so a blank or whitespace-only name never opens a
        // write.
        if (string.IsNullOrWhiteSpace(r.Name))
        {
            throw new DomainException(
                "validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?>
                { ["name"] = "Name the place, e.g. Godown or Back store." });
        }

        Guid id = await uow.WriteAsync(async () =>
        {
            // All of the branch's places are loaded here because the list serves twice: once for
            // the duplicate-name test and once to count places for the new code. The name test
            // trims the request and ignores case, so "godown " clashes with an existing "Godown".
            List<Location> existing = await db.Locations
                .Where(l => l.BranchId == actor.BranchId)
                .ToListAsync(ct);

            // Two places with the same name would be impossible to tell apart.
            if (existing.Any(l => string.Equals(l.Name, r.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                throw new ConflictException(
                    "location.exists", $"There is already a place called {r.Name.Trim()}.");
            }

            // The code comes from the number of places already in the branch: with three existing
            // places the new one becomes "L4". New places added here are always of the Warehouse
            // kind.
            Location location = new()
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                BranchId = actor.BranchId,
                Code = $"L{existing.Count + 1}",
                Name = r.Name.Trim(),
                Kind = LocationKind.Warehouse
            };
            db.Locations.Add(location);

            // The audit entry is recorded inside the same unit of work as the new place.
            audit.Record(actor, actor.TenantId, "location.create", "location", location.Id,
                after: new { location.Code, location.Name });
            return location.Id;
        }, ct);

        // The new place is read back through the listing so that its item count and default flag
        // are worked out the same way. `Single` throws if the listing does not return it.
        return (await LocationsAsync(actor, ct)).Single(l => l.Id == id);
    }

    /// <summary>Move stock from one place to another, valued at cost.</summary>
    /// <remarks>
    /// The money does not move, so the movement is valued at what was really paid, never
    /// at the retail price. A transfer must not create profit, and it must not hide a loss
    /// by marking stock up.
    /// </remarks>
    public async Task<TransferDto> PostAsync(
        Actor actor, PostTransferRequest r, CancellationToken ct)
    {
        actor.Require("stock.adjust");

        // The same hash goes to the guard when checking the command and when recording it, tying
        // the command id to this exact request.
        string hash = RequestHash.Of(r);

        Guid id = await uow.WriteAsync(async () =>
        {
            // When the guard returns an id, that earlier transfer's id is returned at once and
            // nothing is written again. Because this check comes first, a repeated command skips
            // all the validation below.
            Guid? existing = await guard.ExistingResultAsync(
                r.CommandId, "stock.transfer", hash, ct);
            if (existing is not null)
            {
                return existing.Value;
            }

            if (r.FromLocationId == r.ToLocationId)
            {
                throw new DomainException(
                    "transfer.same_place", "Choose two different places.");
            }

            // This pattern fails both for a null line list and for an empty one.
            if (r.Lines is not { Count: > 0 })
            {
                throw new DomainException(
                    "transfer.empty", "Add at least one item to move.");
            }

            // Both places must be in this shop. A place belongs to exactly one store.
            List<Location> locations = await db.Locations.AsNoTracking()
                .Where(l => l.BranchId == actor.BranchId
                            && (l.Id == r.FromLocationId || l.Id == r.ToLocationId))
                .ToListAsync(ct);
            // The query keeps only places in the actor's branch, so a place id from another branch
            // ends up here as not found.
            Location from = locations.SingleOrDefault(l => l.Id == r.FromLocationId)
                ?? throw new NotFoundException("Location", r.FromLocationId);
            Location to = locations.SingleOrDefault(l => l.Id == r.ToLocationId)
                ?? throw new NotFoundException("Location", r.ToLocationId);

            Branch branch = await db.Branches.AsNoTracking()
                .SingleAsync(b => b.Id == actor.BranchId, ct);

            // A single clock reading feeds both `PostedAtUtc` and the business date, so the two
            // always agree.
            DateTime now = clock.UtcNow;
            DateOnly today = clock.BusinessDate(now);

            StockTransfer transfer = new()
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                BranchId = actor.BranchId,
                FromLocationId = from.Id,
                ToLocationId = to.Id,
                Reason = string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason.Trim(),
                BusinessDate = today,
                PostedAtUtc = now,
                CommandId = r.CommandId,
                StaffId = actor.StaffId
            };
            // The number is drawn per tenant and branch under the "transfer" series, with the
            // branch code followed by "-TR" as its prefix.
            transfer.Number = await numbering.NextAsync(
                actor.TenantId, actor.BranchId, null, "transfer",
                $"{branch.Code}-TR", ct);

            // Product ids are de-duplicated and loaded in one query, limited to the actor's
            // tenant. A product from another tenant is missing from the dictionary and fails as
            // not found in the loop.
            List<Guid> ids = [.. r.Lines.Select(l => l.ProductId).Distinct()];
            Dictionary<Guid, Product> products = await db.Products.AsNoTracking()
                .Include(p => p.Units)
                .Where(p => p.TenantId == actor.TenantId && ids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, ct);

            // Line numbers start at 1 and follow request order. Two inputs for the same product
            // stay two separate lines.
            int lineNo = 0;
            foreach (TransferLineInput input in r.Lines)
            {
                Product product = products.GetValueOrDefault(input.ProductId)
                    ?? throw new NotFoundException("Product", input.ProductId);

                // Service items carry no stock, so there is nothing to move.
                NonStockItems.RequireStocked(product, "moved between places");

                // The unit must be one of this product's own units. An id belonging to any other
                // product is rejected here.
                ProductUnit unit = product.Units.SingleOrDefault(u => u.Id == input.UnitId)
                    ?? throw new DomainException(
                        "uom.unknown",
                        $"That unit does not belong to '{product.DisplayName}'.");

                // `Qty.Positive` checks the entered quantity, which is then converted to base
                // units with the unit's factor. The product's fractional flag decides whether a
                // fractional base quantity is allowed.
                decimal baseQty = UnitConversion.ToBase(
                    Qty.Positive(input.Qty, "quantity"), unit, product.AllowFractionalBase);

                StockTransferLine line = new()
                {
                    Id = Ids.New(),
                    TransferId = transfer.Id,
                    LineNo = ++lineNo,
                    ProductId = product.Id,
                    Sku = product.Sku,
                    Description = product.DisplayName,
                    UnitCode = unit.Code,
                    Factor = unit.FactorToBase,
                    Qty = input.Qty,
                    BaseQty = baseQty
                };

                // One source value is shared by the outgoing and incoming movements, linking both
                // to this transfer line.
                MovementSource source = new(
                    Type: "stock_transfer",
                    Id: transfer.Id,
                    LineId: line.Id,
                    BusinessDate: today);
                UnitSnapshot snapshot = new(unit.Code, input.Qty, unit.FactorToBase);

                // Both movements must cost the same, and the lots taken out go back in
                // as they were.
                List<LotTake> taken = [];
                // The issue has to run before the receive, because the receive uses the value it
                // returns as its cost and the lots it writes into `taken`.
                line.Value = await stock.IssueFromAsync(
                    actor, from.Id, product.Id, StockState.Sellable,
                    $"{product.DisplayName} at {from.Name}",
                    baseQty, MovementType.TransferOut, source, snapshot, ct,
                    taken: taken);
                await stock.ReceiveAsync(
                    actor, to.Id, product.Id, StockState.Sellable, baseQty, line.Value,
                    MovementType.TransferIn, source, snapshot, ct,
                    LotPlan.Into(taken.Select(t => t.ToSpec()), LotRest.NoDate));

                // The line is only added after both movements have been posted for it.
                transfer.Lines.Add(line);
            }

            // The total is the sum of the line values, for example 120.50 plus 79.50 gives 200.00.
            transfer.ValueTotal = transfer.Lines.Sum(l => l.Value);
            db.StockTransfers.Add(transfer);

            // The event is queued inside the same unit of work as the movements and carries both
            // the place ids and their names.
            await outbox.AddAsync(actor, "stock_transfer.posted", "stock_transfer",
                transfer.Id, new
                {
                    transfer.Id,
                    transfer.Number,
                    transfer.FromLocationId,
                    transfer.ToLocationId,
                    transfer.BusinessDate,
                    Total = transfer.ValueTotal,
                    Lines = transfer.Lines.Select(l => new
                    {
                        l.ProductId,
                        l.UnitCode,
                        l.Qty,
                        l.BaseQty,
                        l.Value,
                        l.Id,
                        l.Factor
                    }),
                    From = from.Name,
                    To = to.Name,
                    transfer.Reason,
                    staffId = transfer.StaffId,
                    staffName = actor.StaffName,
                    transfer.CommandId
                }, ct);

            // The command is recorded last, after every write, so that a repeat of it returns this
            // transfer's id.
            guard.Record(actor, r.CommandId, "stock.transfer", hash,
                "stock_transfer", transfer.Id);
            return transfer.Id;
        }, ct);

        // `ReadAsync` is called directly, skipping the permission checks in `ListAsync`, so
        // posting does not need `cost.view`.
        TransferDto posted = (await ReadAsync(actor, ct, onlyId: id)).Single();
        // An actor without `cost.view` still gets the transfer back, but with its total and every
        // line value set to 0.
        return actor.Can("cost.view") ? posted
            : posted with { ValueTotal = 0, Lines = [.. posted.Lines.Select(l => l with { Value = 0 })] };
    }

    /// <summary>
    /// Requires both `stock.view` and `cost.view`, and returns at most the 100 most recently posted
    /// transfers.
    /// </summary>
    public async Task<IReadOnlyList<TransferDto>> ListAsync(
        Actor actor, CancellationToken ct, Guid? onlyId = null)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");

        return await ReadAsync(actor, ct, onlyId);
    }

    private async Task<IReadOnlyList<TransferDto>> ReadAsync(
        Actor actor, CancellationToken ct, Guid? onlyId)
    {
        // Transfers are filtered by tenant only. When `onlyId` is given, the query narrows to that
        // single transfer.
        var query = db.StockTransfers.AsNoTracking()
            .Include(t => t.Lines)
            .Where(t => t.TenantId == actor.TenantId);

        if (onlyId is { } id)
        {
            query = query.Where(t => t.Id == id);
        }

        // Sorting newest first happens before `Take(100)`, so it is the oldest transfers that fall
        // off the list.
        List<StockTransfer> list = await query
            .OrderByDescending(t => t.PostedAtUtc)
            .Take(100)
            .ToListAsync(ct);

        // Place names are loaded only for the actor's branch. A place outside it is shown as "?".
        Dictionary<Guid, string> names = await db.Locations.AsNoTracking()
            .Where(l => l.BranchId == actor.BranchId)
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        List<Guid> staffIds = [.. list.Select(t => t.StaffId).Distinct()];
        // Staff names are looked up only for the transfers returned. Staff who are not found give
        // a null name.
        Dictionary<Guid, string> staff = await db.Staff.AsNoTracking()
            .Where(x => staffIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);

        return [.. list.Select(t => new TransferDto(
            t.Id, t.Number,
            names.GetValueOrDefault(t.FromLocationId, "?"),
            names.GetValueOrDefault(t.ToLocationId, "?"),
            t.BusinessDate, t.PostedAtUtc, t.Reason, t.ValueTotal,
            [.. t.Lines.OrderBy(l => l.LineNo).Select(l => new TransferLineDto(
                l.ProductId, l.Sku, l.Description, l.UnitCode,
                l.Qty, l.BaseQty, l.Value))],
            staff.GetValueOrDefault(t.StaffId)))];
    }

    /// <summary>
    /// Goes through `ListAsync`, so it needs `cost.view`, and throws not found when no transfer has
    /// this id.
    /// </summary>
    public async Task<TransferDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        return (await ListAsync(actor, ct, onlyId: id)).SingleOrDefault()
            ?? throw new NotFoundException("Transfer", id);
    }
}
