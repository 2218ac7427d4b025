/*
 * Runs a stock count sheet through its life: creating it from matching active stock items,
 * recording counted quantities against the book balance at the counting moment, then posting or
 * cancelling it. Recording rebuilds each line's book figure by subtracting ledger movements after
 * the counting time from today's sellable balance, and does the same per lot when lots are given.
 * Posting turns each line's difference into stock issues or receipts, sums them into gain and loss
 * values, and journals those values. It then writes an outbox event and records the command. Every
 * write runs through the unit of work, and each state change bumps the sheet's version so that
 * concurrent recording can be detected.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Stock count sheets: a sheet lists the items to count at one location, counted
/// quantities are recorded against the book balance at the moment of counting
/// (optionally per lot), and posting the sheet turns the differences into stock
/// adjustments with their journal.
/// </summary>
public sealed partial class StockCountService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    /// <summary>
    /// Remembers posting commands by id and request hash, so a repeated post returns the earlier
    /// result instead of moving stock twice.
    /// </summary>
    private readonly CommandGuard _guard;
    private readonly Numbering _numbering;
    private readonly StockLedger _stock;
    private readonly JournalPoster _journal;
    private readonly Outbox _outbox;
    private readonly Audit _audit;
    private readonly IClock _clock;

    /// <summary>Above this a sheet is split by shelf or category, not one count.</summary>
    public const int MaxLines = 3000;

    /// <summary>
    /// How far beyond the server clock a given counting time may be before it is
    /// rejected as lying in the future.
    /// </summary>
    public static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(2);

    public StockCountService(IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering, StockLedger stock, JournalPoster journal, Outbox outbox, Audit audit, IClock clock)
    {
        _db = db;
        _uow = uow;
        _guard = guard;
        _numbering = numbering;
        _stock = stock;
        _journal = journal;
        _outbox = outbox;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Builds a sheet of one line per matching product, at the requested location of the actor's
    /// branch or the store's default location. Explicit product ids take priority over the search
    /// text, and with neither every active stock item is listed.
    /// </summary>
    public async Task<StockCountDto> CreateAsync(Actor actor, CreateStockCountRequest r, CancellationToken ct)
    {
        actor.Require("stock.adjust");
        if (string.IsNullOrWhiteSpace(r.Name))
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["name"] = "Name the count, e.g. Shelf R5 or Soaps and detergents." });
        }

        // Non-stock and inactive products never get a line; the units are included so each line
        // can take the code of its base unit.
        var query = _db.Products.AsNoTracking().Include(p => p.Units)
            .Where(p => p.TenantId == actor.TenantId && p.Status == ProductStatus.Active && p.Kind != ProductKind.NonStock);
        if (r.ProductIds is { Count: > 0 } ids)
        {
            query = query.Where(p => ids.Contains(p.Id));
        }
        else if (!string.IsNullOrWhiteSpace(r.Query))
        {
            var term = r.Query.Trim().ToLower();
            // The search matches case-insensitively on title, SKU, category or shelf; since &&
            // binds tighter than ||, the null checks guard only their own Contains test.
            query = query.Where(p => p.Title.ToLower().Contains(term) || p.Sku.ToLower().Contains(term)
                || p.Category != null && p.Category.ToLower().Contains(term)
                || p.ShelfLocation != null && p.ShelfLocation.ToLower().Contains(term));
        }

        // Fetching one row more than the limit detects an oversized sheet without loading
        // everything: 3001 rows means too large, 3000 is accepted.
        var products = await query.OrderBy(p => p.ShelfLocation).ThenBy(p => p.Title).Take(MaxLines + 1).ToListAsync(ct);
        if (products.Count == 0)
        {
            throw new DomainException("stock_count.empty", "No items match. Try another search, or leave it empty to count everything.");
        }

        if (products.Count > MaxLines)
        {
            throw new DomainException("stock_count.too_large", $"More than {MaxLines:#,##0} items match. Count by shelf or category instead.");
        }

        var id = await _uow.WriteAsync(async () =>
        {
            var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            // A requested location must belong to the actor's branch, otherwise NotFound; without
            // one, the store settings supply the default location.
            var locationId = r.LocationId is { } wanted
                ? await _db.Locations.AsNoTracking()
                    .Where(l => l.Id == wanted && l.BranchId == actor.BranchId).Select(l => (Guid?)l.Id).SingleOrDefaultAsync(ct)
                    ?? throw new NotFoundException("Location", wanted)
                : settings.DefaultLocationId;

            var count = new StockCount
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId, LocationId = locationId,
                Name = r.Name.Trim(), CreatedAtUtc = _clock.UtcNow, CreatedBy = actor.StaffId,
            };
            // The number comes from the branch's own sequence, prefixed with the branch code and
            // SC.
            count.Number = await _numbering.NextAsync(actor.TenantId, actor.BranchId, null, "stock_count", $"{branch.Code}-SC", ct);

            var n = 0;
            // Lines follow the shelf-then-title order of the query, numbered from 1, so the sheet
            // can be walked shelf by shelf.
            foreach (var product in products)
            {
                count.Lines.Add(new StockCountLine
                {
                    Id = Ids.New(), CountId = count.Id, LineNo = ++n, ProductId = product.Id, Sku = product.Sku,
                    Description = product.DisplayName,
                    BaseUnitCode = product.Units.Single(u => u.IsBase).Code,
                });
            }

            _db.StockCounts.Add(count);
            _audit.Record(actor, actor.TenantId, "stock_count.create", "stock_count", count.Id, null,
                new { count.Number, count.Name, count.LocationId, Lines = count.Lines.Count });
            return count.Id;
        }, ct);

        // The sheet is re-read after the write so the caller receives the same shape as GetAsync,
        // with book balances and lots.
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Applies a batch of entries to an open sheet. An entry with a quantity sets the count, its
    /// time and its book balance at that time; an entry without one clears the line and its lots.
    /// </summary>
    public async Task<StockCountDto> RecordAsync(Actor actor, Guid id, RecordStockCountRequest r, CancellationToken ct)
    {
        actor.Require("stock.adjust");
        await _uow.WriteAsync(async () =>
        {
            var count = await LoadAsync(actor, id, tracking: true, ct);
            if (count.Status != StockCountStatus.Counting)
            {
                throw new DomainException("stock_count.closed", $"{count.Number} is already {count.Status.ToString().ToLowerInvariant()}.");
            }

            // Optimistic check: the client sends the version it loaded, and any recording, post or
            // cancel in between has bumped it, so stale entries are refused rather than
            // overwriting newer ones.
            if (count.Version != r.ExpectedVersion)
            {
                throw new ConflictException("concurrency.version_mismatch",
                    "Someone else entered counts on this sheet meanwhile. Reload it and enter yours again.");
            }

            var ids = r.Entries.Select(e => e.ProductId).ToList();
            var now = _clock.UtcNow;
            // Book balances and the set of items sold loose are loaded once for all entries, not
            // once per entry.
            var book = await BookAsync(count.LocationId, ids, ct);
            var loose = await _db.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id) && p.AllowFractionalBase).Select(p => p.Id).ToListAsync(ct);
            var looseSold = loose.ToHashSet();

            foreach (var entry in r.Entries)
            {
                // Products that are not on the sheet are refused, so an entry can never add a
                // line.
                var line = count.Lines.SingleOrDefault(l => l.ProductId == entry.ProductId)
                    ?? throw new DomainException("stock_count.not_on_sheet", "That item is not on this count sheet.");
                if (entry.Counted is { } value)
                {
                    // A per-entry time overrides the batch time; both absent means counted now.
                    var countedAt = CountedAt(count, line, entry.CountedAtUtc ?? r.CountedAtUtc, now);
                    Qty.Exact(value, "counted quantity");
                    if (value < 0)
                    {
                        throw new DomainException("quantity.negative", $"The count of '{line.Description}' cannot be negative.");
                    }

                    // Items not sold loose must be counted in whole base units, so 2.5 is refused
                    // for them but accepted for loose items.
                    if (!looseSold.Contains(line.ProductId) && value != decimal.Truncate(value))
                    {
                        throw new DomainException("stock_count.whole_units", $"'{line.Description}' is counted in whole {line.BaseUnitCode}: it is not sold loose.",
                            new Dictionary<string, object> { ["productId"] = line.ProductId });
                    }
                    line.CountedQty = value;
                    // The book at count is today's balance minus the net movement since counting:
                    // with 10 on hand now and later movements summing to -3, it is 13. A counting
                    // time equal to now skips the ledger query.
                    line.BookQtyAtCount = book.GetValueOrDefault(line.ProductId)
                        - (countedAt >= now ? 0 : await MovedSinceAsync(count.LocationId, line.ProductId, countedAt, ct));
                    line.CountedAtUtc = countedAt;
                    line.EnteredAtUtc = now;
                    line.CountedBy = actor.StaffId;
                    // When lots are given, this replaces the line's book figure with the sum of
                    // the lots' book figures and checks that the lots add up to the count.
                    await CountLotsAsync(count, line, entry, looseSold.Contains(line.ProductId), countedAt, ct);
                }
                else
                {
                    line.CountedQty = line.BookQtyAtCount = null;
                    line.CountedAtUtc = null;
                    line.EnteredAtUtc = null;
                    line.CountedBy = null;
                    ClearLots(line);
                }
            }

            // The version rises on every successful recording, even one whose entries change
            // nothing.
            count.Version++;
            return true;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Posts the counted lines as stock adjustments and closes the sheet. It can be repeated safely
    /// with the same command id and request.
    /// </summary>
    public async Task<StockCountDto> PostAsync(Actor actor, Guid id, PostStockCountRequest r, CancellationToken ct)
    {
        actor.Require("stock.adjust");
        // The hash covers both the sheet id and the request, so reusing a command id with
        // different content can be told apart by the guard.
        var hash = RequestHash.Of(new { id, r });
        await _uow.WriteAsync(async () =>
        {
            if (await _guard.ExistingResultAsync(r.CommandId, "stock_count.post", hash, ct) is { } existing)
            {
                return existing;
            }
            if (string.IsNullOrWhiteSpace(r.Reason))
            {
                throw new DomainException("stock_count.reason_required", "Say what was counted and by whom, e.g. year-end count by Sam and Lee.");
            }
            var count = await LoadAsync(actor, id, tracking: true, ct);
            if (count.Status != StockCountStatus.Counting)
            {
                throw new DomainException("stock_count.closed", $"{count.Number} is already {count.Status.ToString().ToLowerInvariant()}.");
            }

            // Uncounted lines are left out entirely: they cause no movement, no variance and no
            // event line.
            var counted = count.Lines.Where(l => l.CountedQty is not null).ToList();
            if (counted.Count == 0)
            {
                throw new DomainException("stock_count.nothing_counted", "Enter at least one counted quantity before posting.");
            }
            var now = _clock.UtcNow;
            var businessDate = _clock.BusinessDate(now);
            foreach (var line in counted)
            {
                var countedQty = line.CountedQty!.Value;
                var delta = countedQty - line.BookQtyAtCount!.Value;
                line.VarianceQty = delta;
                // A line with no net difference is still posted when its lots differ, for example
                // 2 moved between two expiry dates. With no lots, All is true and the line is
                // skipped.
                if (delta == 0 && line.Lots.All(l => l.CountedQty == l.BookQtyAtCount))
                {
                    continue;
                }

                var movement = new MovementSource("stock_count", count.Id, line.Id, businessDate, count.Number);
                // The unit snapshot starts with the absolute difference; each movement below
                // overrides the quantity with the amount actually moved.
                var cost = new UnitSnapshot(line.BaseUnitCode, Math.Abs(delta), 1);
                if (line.Lots.Count > 0)
                {
                    decimal done = 0;
                    // Lots are processed in ordinal key order, so the movements of one post always
                    // come out in the same order.
                    foreach (var lot in line.Lots.OrderBy(l => l.LotKey, StringComparer.Ordinal))
                    {
                        var lotDelta = lot.CountedQty - lot.BookQtyAtCount;
                        lot.VarianceQty = lotDelta;
                        var spec = new LotSpec(lot.ExpiryDate, lot.BatchNo, Math.Abs(lotDelta));

                        if (lotDelta < 0)
                        {
                            var held = (await _stock.BalanceAsync(actor.TenantId, count.LocationId, line.ProductId,
                                StockState.Sellable, ct)).QtyBase;
                            // A shortage is issued only up to the sellable balance the product
                            // holds now: a lot short by 5 with 3 held issues 3 and records -3, so
                            // the recorded variance is the amount issued.
                            var driven = Math.Min(-lotDelta, held);
                            if (driven > 0)
                            {
                                var value = await _stock.IssueFromAsync(actor, count.LocationId, line.ProductId,
                                    StockState.Sellable, line.Description, driven, MovementType.Adjustment,
                                    movement, cost with { UnitQty = driven },
                                    ct, [spec with { Qty = driven }]);
                                line.Value -= value;
                                count.LossValue += value;
                            }
                            lot.VarianceQty = -driven;
                            done -= driven;
                        }
                        else if (lotDelta > 0)
                        {
                            var pool = await _stock.BalanceAsync(actor.TenantId, count.LocationId, line.ProductId,
                                StockState.Sellable, ct);
                            // A surplus is valued at the product's current average cost times the
                            // surplus and rounded. When nothing is held there is no cost basis and
                            // the value is 0.
                            var each = pool.QtyBase > 0 ? Money.Round(Valuation.AverageUnitCost(pool.QtyBase, pool.Value) * lotDelta) : 0;
                            await _stock.ReceiveAsync(actor, count.LocationId, line.ProductId, StockState.Sellable,
                                lotDelta, each, MovementType.Adjustment, movement, cost with { UnitQty = lotDelta },
                                ct, LotPlan.Into([spec], LotRest.NoDate));
                            line.Value += each;
                            count.GainValue += each;
                            done += lotDelta;
                        }
                    }

                    // The line's variance is the sum of what was actually issued and received
                    // across its lots, which can differ from counted minus book.
                    line.VarianceQty = done;
                    continue;
                }

                // Without lots, a shortage issues up to the held balance, and any other case
                // reaching here is a surplus, since a zero difference without lots was skipped
                // above.
                if (delta < 0)
                {
                    var held = (await _stock.BalanceAsync(actor.TenantId, count.LocationId, line.ProductId, StockState.Sellable, ct)).QtyBase;
                    var driven = Math.Min(-delta, held);
                    if (driven > 0)
                    {
                        var value = await _stock.IssueFromAsync(actor, count.LocationId, line.ProductId, StockState.Sellable,
                            line.Description, driven, MovementType.Adjustment, movement, cost with { UnitQty = driven }, ct);
                        line.Value = -value;
                        count.LossValue += -line.Value;
                    }
                    line.VarianceQty = -driven;
                }
                else
                {
                    var pool = await _stock.BalanceAsync(actor.TenantId, count.LocationId, line.ProductId, StockState.Sellable, ct);
                    var value = pool.QtyBase > 0 ? Money.Round(Valuation.AverageUnitCost(pool.QtyBase, pool.Value) * delta) : 0;
                    // The received surplus goes into lots as LotPlan.Earliest places it.
                    await _stock.ReceiveAsync(actor, count.LocationId, line.ProductId, StockState.Sellable, delta, value,
                        MovementType.Adjustment, movement, cost, ct, LotPlan.Earliest);
                    line.Value = value;
                    count.GainValue += value;
                }
            }

            count.Status = StockCountStatus.Posted;
            count.BusinessDate = businessDate;
            count.PostedAtUtc = now;
            count.PostedBy = actor.StaffId;
            count.Reason = r.Reason.Trim();
            count.CommandId = r.CommandId;
            count.Version++;

            var entry = new JournalDraft();
            if (count.GainValue > 0)
            {
                // Gains and losses are journaled as separate opposite pairs between the same two
                // accounts, not netted: a gain of 40 and a loss of 15 give two pairs, not one of
                // 25.
                entry.Debit("1200", count.GainValue).Credit("5100", count.GainValue);
            }
            if (count.LossValue > 0)
            {
                entry.Debit("5100", count.LossValue).Credit("1200", count.LossValue);
            }
            // A count where nothing moved, or every move was valued at 0, posts no journal at all.
            if (entry.Lines.Count > 0)
            {
                await _journal.PostAsync(actor, businessDate, "stock_count", count.Id, count.Number,
                    $"Stock count {count.Name}: {count.Reason}", entry, ct);
            }

            var placeName = await StockPlaces.NameAsync(_db, count.LocationId, ct);
            // The event lists in full only the lines with a nonzero variance, with their lots.
            // CountedLines carries every counted line in brief, zero variances included.
            await _outbox.AddAsync(actor, "stock_count.posted", "stock_count", count.Id, new
            {
                count.Id, count.Number, count.Name, BusinessDate = count.BusinessDate, count.GainValue, count.LossValue,
                Lines = counted.Where(l => l.VarianceQty != 0).Select(l => new
                {
                    l.ProductId, l.CountedQty, l.BookQtyAtCount, VarianceQty = l.VarianceQty, Value = l.Value,
                    LocationId = count.LocationId, LocationName = placeName, Id = l.Id, l.Sku, l.Description, BaseUnitCode = l.BaseUnitCode, CountedAtUtc = l.CountedAtUtc,
                    Lots = l.Lots.Count == 0 ? null : l.Lots.Select(x => new { ExpiryDate = x.ExpiryDate, BatchNo = x.BatchNo, x.CountedQty, x.BookQtyAtCount, x.VarianceQty }).ToList(),
                }),
                CountedLines = counted.Select(l => new
                {
                    l.Id, l.ProductId, l.Sku, l.Description, l.BaseUnitCode, l.CountedQty, l.BookQtyAtCount, l.VarianceQty, l.Value, l.CountedAtUtc,
                }),
                Reason = count.Reason, count.LocationId, count.CreatedAtUtc, PostedBy = count.PostedBy, PostedByName = actor.StaffName, CommandId = count.CommandId, PostedAtUtc = count.PostedAtUtc,
            }, ct);

            // The command is recorded in the same write as the posting, so a retry after success
            // finds it and returns early.
            _guard.Record(actor, r.CommandId, "stock_count.post", hash, "stock_count", count.Id);
            return count.Id;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Cancels an open sheet without touching stock; posted or cancelled sheets are refused.
    /// </summary>
    public async Task<StockCountDto> CancelAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("stock.adjust");
        await _uow.WriteAsync(async () =>
        {
            var count = await LoadAsync(actor, id, tracking: true, ct);
            if (count.Status != StockCountStatus.Counting)
            {
                throw new DomainException("stock_count.closed", $"{count.Number} is already {count.Status.ToString().ToLowerInvariant()}.");
            }
            count.Status = StockCountStatus.Cancelled;
            count.Version++;
            _audit.Record(actor, actor.TenantId, "stock_count.cancel", "stock_count", count.Id, null, new { count.Number });
            return true;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Returns one sheet with current book balances and the sellable lots held now per product. It
    /// needs both stock and cost visibility, because line values are costs.
    /// </summary>
    public async Task<StockCountDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        var count = await LoadAsync(actor, id, tracking: false, ct);

        var ids = count.Lines.Select(l => l.ProductId).ToList();
        var book = await BookAsync(count.LocationId, ids, ct);
        var raw = await _db.StockLots.AsNoTracking()
            .Where(l => l.LocationId == count.LocationId && l.State == StockState.Sellable && ids.Contains(l.ProductId))
            .ToListAsync(ct);
        // Lot rows are grouped per product so LotsOf can look up a line's current lots directly.
        var lots = raw.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.ToList());
        // Which of these items keep batches at all.
        var trackedIds = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id) && p.TrackExpiry).Select(p => p.Id).ToListAsync(ct);
        var tracked = trackedIds.ToHashSet();
        return ToDto(count, book, await NamesAsync(actor, new[] { count }, ct), lots, tracked);
    }

    /// <summary>
    /// Lists the 50 most recently created sheets of the tenant. With no book passed, each summary
    /// carries an empty line list.
    /// </summary>
    public async Task<IReadOnlyList<StockCountDto>> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        var counts = await _db.StockCounts.AsNoTracking().Include(c => c.Lines)
            .Where(c => c.TenantId == actor.TenantId).OrderByDescending(c => c.CreatedAtUtc).Take(50).ToListAsync(ct);
        var names = await NamesAsync(actor, counts, ct);
        return counts.Select(c => ToDto(c, null, names)).ToList();
    }

    /// <summary>
    /// When a counting happened. It is never earlier than the sheet's creation
    /// and never more than <see cref="ClockSlack"/> in the future; a time slightly
    /// ahead is taken as now. Given nothing, it was counted just now.
    /// </summary>
    private static DateTime CountedAt(StockCount count, StockCountLine line, DateTime? given, DateTime now)
    {
        if (given is not { } at)
        {
            return now;
        }
        // Local times are converted to UTC, and unspecified times are taken as already being UTC.
        at = at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : DateTime.SpecifyKind(at, DateTimeKind.Utc);
        if (at < count.CreatedAtUtc)
        {
            // The message shows the start time shifted by a fixed five hours from UTC.
            throw new DomainException("stock_count.counted_at",
                $"'{line.Description}' cannot have been counted before this sheet was started ({count.CreatedAtUtc.AddHours(5):dd-MM-yyyy HH:mm}). Check the time on the paper sheet.",
                new Dictionary<string, object> { ["productId"] = line.ProductId, ["countedAtUtc"] = at, ["sheetStartedAtUtc"] = count.CreatedAtUtc });
        }
        if (at > now + ClockSlack)
        {
            throw new DomainException("stock_count.counted_at",
                $"'{line.Description}' is given a counting time in the future. Enter when the shelf was counted (now, or earlier from the paper sheet).",
                new Dictionary<string, object> { ["productId"] = line.ProductId, ["countedAtUtc"] = at });
        }
        // Small clock drift is absorbed: with now at 10:00, a given 10:01 becomes 10:00, while
        // 10:03 was refused above.
        return at > now ? now : at;
    }

    /// <summary>
    /// Net movement of available stock of one product at a location after a
    /// moment, summed from the ledger.
    /// </summary>
    private async Task<decimal> MovedSinceAsync(Guid locationId, Guid productId, DateTime since, CancellationToken ct)
    {
        // Only movements strictly after the moment count, summed in memory; with none the result
        // is 0.
        return (await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.LocationId == locationId && m.ProductId == productId && m.State == StockState.Sellable && m.OccurredAtUtc > since)
            .Select(m => m.QtyBase).ToListAsync(ct)).Sum();
    }

    /// <summary>
    /// What every given lot held at a moment, keyed by lot key: today's quantity
    /// less the lot moves recorded after that moment.
    /// </summary>
    private async Task<Dictionary<string, decimal>> LotsAtAsync(IReadOnlyList<StockLot> lots, DateTime at, CancellationToken ct)
    {
        var lotIds = lots.Select(l => l.Id).ToList();
        // Lot moves after the moment are summed per lot id; a lot with no later moves subtracts
        // nothing.
        var since = (await _db.StockLotMoves.AsNoTracking()
            .Where(m => lotIds.Contains(m.LotId) && m.OccurredAtUtc > at)
            .Select(m => new { m.LotId, m.QtyBase }).ToListAsync(ct))
            .GroupBy(m => m.LotId).ToDictionary(g => g.Key, g => g.Sum(m => m.QtyBase));
        // Several lot rows may share one key, so they are summed per key: a lot holding 6 now
        // whose later moves sum to -2 held 8 then.
        return lots.GroupBy(l => l.LotKey).ToDictionary(g => g.Key, g => g.Sum(l => l.QtyBase - since.GetValueOrDefault(l.Id)));
    }

    private async Task<Names> NamesAsync(Actor actor, IReadOnlyCollection<StockCount> counts, CancellationToken ct)
    {
        // Location names come only from the actor's branch, so a location outside it gets no name
        // in the result.
        var places = await _db.Locations.AsNoTracking().Where(l => l.BranchId == actor.BranchId).ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        // Creators and posters are merged and deduplicated, so each staff member is looked up
        // once.
        var ids = counts.Select(c => c.CreatedBy).Concat(counts.Where(c => c.PostedBy is not null).Select(c => c.PostedBy!.Value)).Distinct().ToList();
        var staff = await _db.Staff.AsNoTracking().Where(s => ids.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);
        return new Names(places, staff);
    }

    /// <summary>
    /// Records the counted lots of a line, each with what its lot held at the
    /// counting moment. The same lot may not be given twice, and the lots must
    /// add up to the line's count.
    /// </summary>
    private async Task CountLotsAsync(StockCount count, StockCountLine line, StockCountEntry entry, bool loose, DateTime at, CancellationToken ct)
    {
        // Earlier lot rows are removed first, so every recording replaces the line's lots rather
        // than adding to them.
        ClearLots(line);
        if (entry.Lots is not { Count: > 0 })
        {
            return;
        }
        if (!await _stock.TracksLotsAsync(line.ProductId, ct))
        {
            throw new DomainException("stock_count.lots_not_tracked", $"'{line.Description}' does not track expiry: count it as a whole.");
        }

        var onRecord = await StockLots.AtAsync(_db, count.LocationId, line.ProductId, StockState.Sellable, ct);
        var heldThen = await LotsAtAsync(onRecord, at, ct);
        // The lots the counter was shown come from the entry when it lists them. Otherwise they
        // are the lots that held stock when the sheet was started.
        var shown = entry.ShownLots is { } keys ? keys.Select(k => Lots.Key(k.ExpiryDate, k.BatchNo)).ToHashSet()
            : (await LotsAtAsync(onRecord, count.CreatedAtUtc, ct)).Where(x => x.Value > 0).Select(x => x.Key).ToHashSet();
        var seen = new HashSet<string>();

        foreach (var given in entry.Lots)
        {
            Qty.Exact(given.Counted, "counted quantity");
            // Each lot follows the same rules as the line: not negative, and whole base units
            // unless the item is sold loose.
            if (given.Counted < 0 || !loose && given.Counted != decimal.Truncate(given.Counted))
            {
                throw new DomainException("stock_count.bad_lot_count", $"Each lot of '{line.Description}' is counted in {(loose ? "" : "whole ")}{line.BaseUnitCode}, 0 or more.");
            }
            if (given.BatchNo is { } batch && batch.Trim().Length > 40)
            {
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object> { ["batchNo"] = $"Keep the batch number to {40} characters." });
            }
            // The key combines expiry and batch, so the same expiry with another batch is a
            // different lot.
            var key = Lots.Key(given.ExpiryDate, given.BatchNo);
            if (!seen.Add(key))
            {
                throw new DomainException("stock_count.lot_twice", $"The same lot of '{line.Description}' is counted twice: {Lots.Words(given.ExpiryDate, given.BatchNo)}.");
            }
            var row = new StockCountLot
            {
                Id = Ids.New(), CountLineId = line.Id, ExpiryDate = given.ExpiryDate,
                BatchNo = Lots.CleanBatch(given.BatchNo), LotKey = key, CountedQty = given.Counted,
                BookQtyAtCount = Math.Max(0, heldThen.GetValueOrDefault(key)),
            };
            line.Lots.Add(row);
            _db.StockCountLots.Add(row);
        }
        // A shown lot that held stock at the counting moment but was left out is counted as zero.
        foreach (var date in onRecord.Where(l => !seen.Contains(l.LotKey) && shown.Contains(l.LotKey) && heldThen.GetValueOrDefault(l.LotKey) > 0).GroupBy(l => l.LotKey).Select(g => g.First()))
        {
            seen.Add(date.LotKey);
            var back = new StockCountLot
            {
                Id = Ids.New(), CountLineId = line.Id, ExpiryDate = date.ExpiryDate, BatchNo = date.BatchNo, LotKey = date.LotKey,
                CountedQty = 0, BookQtyAtCount = heldThen.GetValueOrDefault(date.LotKey),
            };
            line.Lots.Add(back);
            _db.StockCountLots.Add(back);
        }
        // From here the line's book figure is the sum over its lots, replacing the product-level
        // figure from RecordAsync.
        line.BookQtyAtCount = line.Lots.Sum(l => l.BookQtyAtCount);
        // The lot counts must match the line count exactly: lots of 6 and 3 against a count of 10
        // are refused.
        if (line.Lots.Sum(l => l.CountedQty) != line.CountedQty)
        {
            throw new DomainException("stock_count.lots_total", $"The lots of '{line.Description}' add up to {Qty.Format(line.Lots.Sum(l => l.CountedQty))}; the count is {Qty.Format(line.CountedQty.GetValueOrDefault())}.");
        }
    }

    private void ClearLots(StockCountLine line)
    {
        // The rows are copied with ToList before removal, so the collection is not modified while
        // it is being enumerated.
        foreach (var row in line.Lots.ToList()) { _db.StockCountLots.Remove(row); }
        line.Lots.Clear();
    }

    /// <summary>
    /// Builds the summary and, when a book is given, the lines. The counts of counted and differing
    /// lines are computed here rather than stored.
    /// </summary>
    private static StockCountDto ToDto(StockCount c, IReadOnlyDictionary<Guid, decimal>? book, Names names,
        IReadOnlyDictionary<Guid, List<StockLot>>? lots = null, IReadOnlySet<Guid>? tracked = null) => new(
        c.Id, c.Number, c.Name, c.Status.ToString().ToLowerInvariant(), c.CreatedAtUtc, c.PostedAtUtc, c.Reason,
        c.Lines.Count, c.Lines.Count(l => l.CountedQty is not null),
        c.Lines.Count(l => c.Status == StockCountStatus.Posted
            ? l.VarianceQty is { } variance && variance != 0
            : l.CountedQty is { } qty && qty != l.BookQtyAtCount),
        c.GainValue, c.LossValue, c.Version,
        // A posted sheet's lines show the variance recorded when it was posted.
        (book is null ? [] : c.Lines.OrderBy(l => l.LineNo).Select(l => new StockCountLineDto(
                l.ProductId, l.Sku, l.Description, l.BaseUnitCode, book.GetValueOrDefault(l.ProductId),
                l.CountedQty, l.BookQtyAtCount, c.Status == StockCountStatus.Posted ? l.VarianceQty : l.CountedQty - l.BookQtyAtCount, l.Value, l.CountedAtUtc,
                LotsOf(c, l, lots), tracked?.Contains(l.ProductId) ?? false, l.EnteredAtUtc)).ToList()),
        c.LocationId, names.Places.GetValueOrDefault(c.LocationId), names.Staff.GetValueOrDefault(c.CreatedBy),
        c.PostedBy is { } postedBy ? names.Staff.GetValueOrDefault(postedBy) : null);

    /// <summary>A line's lots: each counted lot with what it holds now, then the lots held now that were not counted.</summary>
    private static IReadOnlyList<StockCountLotDto>? LotsOf(StockCount c, StockCountLine l, IReadOnlyDictionary<Guid, List<StockLot>>? lots)
    {
        // The list-view path passes no lots, so lines there show none.
        if (lots is null) return null;
        var now = (lots.GetValueOrDefault(l.ProductId) ?? []).GroupBy(x => x.LotKey)
            .ToDictionary(g => g.Key, g => (g.First().ExpiryDate, g.First().BatchNo, Qty: g.Sum(x => x.QtyBase)));
        // Counted lots come first, with what they hold now, and then the current lots that were
        // not counted. Dated lots are ordered by expiry, and undated lots go last.
        return l.Lots.Select(x => new StockCountLotDto(x.ExpiryDate, x.BatchNo ?? string.Empty, now.GetValueOrDefault(x.LotKey).Qty,
                x.CountedQty, x.BookQtyAtCount, c.Status == StockCountStatus.Posted ? x.VarianceQty : x.CountedQty - x.BookQtyAtCount))
            .Concat(now.Where(n => l.Lots.All(x => x.LotKey != n.Key))
                .Select(n => new StockCountLotDto(n.Value.ExpiryDate, n.Value.BatchNo ?? string.Empty, n.Value.Qty)))
            .OrderBy(x => x.ExpiryDate is null).ThenBy(x => x.ExpiryDate).ToList();
    }

    private async Task<StockCount> LoadAsync(Actor actor, Guid id, bool tracking, CancellationToken ct)
    {
        // Lines and their lots are always loaded with the sheet, and the tenant filter makes
        // another tenant's sheet look not found.
        IQueryable<StockCount> query = _db.StockCounts.Include(c => c.Lines).ThenInclude(l => l.Lots)
            .Where(c => c.Id == id && c.TenantId == actor.TenantId);
        // Writers load with tracking so their changes are saved; reads skip it.
        if (!tracking)
        {
            query = query.AsNoTracking();
        }

        return await query.SingleOrDefaultAsync(ct) ?? throw new NotFoundException("Stock count", id);
    }

    /// <summary>On-hand balance per product at a location, in base units.</summary>
    private async Task<Dictionary<Guid, decimal>> BookAsync(Guid locationId, IReadOnlyCollection<Guid> productIds, CancellationToken ct)
    {
        // The balances come from the sellable stock at the location; a product absent from the
        // result reads as 0 through GetValueOrDefault.
        return (await ShopFloor.SellableAsync(_db, locationId, productIds, ct)).ToDictionary(b => b.Key, b => b.Value.QtyBase);
    }

    /// <summary>
    /// Location and staff display names, looked up once per call and shared by every DTO built in
    /// it.
    /// </summary>
    private sealed record Names(IReadOnlyDictionary<Guid, string> Places, IReadOnlyDictionary<Guid, string> Staff);
}
