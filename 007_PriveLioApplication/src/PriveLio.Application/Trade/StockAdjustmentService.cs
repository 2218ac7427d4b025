/*
 * Posts stock adjustments and reads them back, turning each request into stock movements, an
 * optional journal entry, an outbox event and a recorded command result, all inside one
 * `uow.WriteAsync` callback. `PostAsync` validates the kind and its fields, then builds the
 * document and one line per input. It handles each line by kind: receive, issue, a
 * sellable-to-damaged move, or a correction of an earlier opening stock line. For a correction,
 * `CorrectionAsync` and `CorrectedAsync` first load what earlier posted corrections took back.
 * `CorrectLineAsync` then reduces those shared remaining amounts line by line, and
 * `CorrectionDraft` balances the journal. The read methods (`GetAsync`, `DetailAsync`,
 * `ListAsync`, `CorrectableAsync`) map stored documents through `ToDto` or build the correctable
 * view.
 */
using PriveLio.Application.Operations;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Stock adjustments: the store counted differently from the system.
/// The reason is mandatory (opening stock has one by default). An increase
/// receives at the cost given, else at the average cost. A decrease issues
/// from stock. Opening stock receives and credits opening balance equity.
/// Mark-damaged re-states the state: issue from sellable, receive damaged.
/// </summary>
public sealed class StockAdjustmentService(
    IStoreDb db,
    UnitOfWork uow,
    CommandGuard guard,
    Numbering numbering,
    StockLedger stock,
    JournalPoster journal,
    Outbox outbox,
    DraftService drafts,
    IClock clock,
    Audit audit)
{
    public async Task<StockAdjustmentDto> PostAsync(Actor actor, PostStockAdjustmentRequest r, CancellationToken ct)
    {
        // Checked before anything is read, so a caller without the permission gets no validation
        // detail about the request.
        actor.Require("stock.adjust");

        // The hash of the whole request goes to the command guard with the command id, so a replay
        // can be matched against the request that first used that id.
        var hash = RequestHash.Of(r);

        // The wire value is a plain number; an undefined value such as one past the last member
        // casts without error, so `IsDefined` is what rejects it.
        var kind = (AdjustmentKind)r.Kind;
        if (!Enum.IsDefined(kind))
            throw new DomainException("adjustment.bad_kind",
                "Choose opening stock, increase, decrease, mark damaged or an opening stock correction.");
        // Naming an opening document is allowed only for a correction, which also needs
        // `opening.post` on top of `stock.adjust`; every other kind that sends
        // `CorrectsAdjustmentId` fails here, before any write.
        if (kind == AdjustmentKind.OpeningCorrection) actor.Require("opening.post");
        else if (r.CorrectsAdjustmentId is not null)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?>
                {
                    ["correctsAdjustmentId"] =
                        "Only an opening stock correction names the opening stock it corrects.",
                });

        // The callback returns only the adjustment id; the DTO is built afterwards by `GetAsync`,
        // so a replay and a fresh post come back in the same shape.
        var id = await uow.WriteAsync(async () =>
        {
            // A retried command returns the adjustment it already posted.
            var replayed = await guard.ExistingResultAsync(r.CommandId, "stock.adjust", hash, ct);
            if (replayed is { } existing) return existing;
            // A draft is consumed before the reason and lines are checked, and it receives the
            // product and unit pairs of the lines. `Lines` may be null here, hence the empty
            // fallback.
            if (r.DraftId is { } draftId)
                await drafts.ConsumeAsync(actor, draftId, r.DraftVersion, "stock_adjustment", null,
                    [.. (r.Lines ?? []).Select(l => (l.ProductId, l.UnitId))], ct);

            // A blank or whitespace reason falls back to "Opening stock" only for the Opening
            // kind; for every other kind it becomes null and fails just below. A given reason is
            // stored trimmed.
            var reason = string.IsNullOrWhiteSpace(r.Reason)
                ? kind == AdjustmentKind.Opening ? "Opening stock" : null
                : r.Reason.Trim();
            if (reason is null)
                throw new DomainException("adjustment.reason_required",
                    "Enter the reason (e.g. counted 2 short, water damage, found in back store).");
            // Lines must be present and non-empty; a null list and an empty list both fail with
            // the same code.
            if (r.Lines is not { Count: > 0 })
                throw new DomainException("adjustment.empty", "Add at least one item.");

            // `SingleAsync` expects exactly one settings row and throws otherwise; its default
            // location is where the adjustment stands unless a correction moves it.
            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            // The actor's branch supplies the code used in the number prefix, e.g. a branch coded
            // "MAIN" numbers under "MAIN-ADJ".
            var branch = await db.Branches.AsNoTracking()
                .SingleAsync(b => b.Id == actor.BranchId, ct);
            // One clock read feeds both `BusinessDate` and `PostedAtUtc`, and it is reused for the
            // journal date, so all three agree.
            var now = clock.UtcNow;
            var adj = new StockAdjustment
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                LocationId = settings.DefaultLocationId,
                Kind = kind, Reason = reason, BusinessDate = clock.BusinessDate(now),
                PostedAtUtc = now, CommandId = r.CommandId, StaffId = actor.StaffId,
                Number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null, "adjustment",
                    $"{branch.Code}-ADJ", ct),
            };

            // A correction takes back opening stock, so it stands where the
            // opening was brought in.
            Correction? correction = null;
            if (kind == AdjustmentKind.OpeningCorrection)
            {
                // The opening is loaded, and its remaining amounts computed, once per request;
                // `CorrectLineAsync` then draws the shared `correction` down line by line.
                correction = await CorrectionAsync(actor, r.CorrectsAdjustmentId, ct);
                // A correction takes its stock from the opening's location, overriding the default
                // location set above.
                adj.LocationId = correction.Opening.LocationId;
                adj.CorrectsAdjustmentId = correction.Opening.Id;
                adj.CorrectsNumber = correction.Opening.Number;
            }

            // Products are fetched once for all lines, limited to the actor's tenant. A product id
            // from another tenant is simply absent and fails as not found in the loop.
            var productIds = r.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products.AsNoTracking().Include(p => p.Units)
                .Where(p => p.TenantId == actor.TenantId && productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, ct);
            // `lineNo` is raised as each line is built, so `lineNo - 1` is the zero-based index
            // used in error keys; the third input reports as "lines[2]".
            int lineNo = 0;
            // Keyed by line id: the lots each outgoing line actually drew from, kept only to be
            // reported in the outbox event.
            var lotsTaken = new Dictionary<Guid, List<LotTake>>();
            foreach (var input in r.Lines)
            {
                var product = products.GetValueOrDefault(input.ProductId)
                    ?? throw new NotFoundException("Product", input.ProductId);
                // Non-stock items are rejected here, so every later branch deals only with stocked
                // products.
                product = NonStockItems.RequireStocked(product, "adjusted");
                // The unit must be one of the product's own units; a unit id from another product
                // fails with `uom.unknown`.
                var unit = product.Units.SingleOrDefault(u => u.Id == input.UnitId)
                    ?? throw new DomainException("uom.unknown", $"That unit does not belong to '{product.DisplayName}'.");
                // The entered quantity must be positive and is converted to base units through the
                // unit, with `AllowFractionalBase` passed along for the conversion.
                var baseQty = UnitConversion.ToBase(Qty.Positive(input.Qty, "quantity"), unit, product.AllowFractionalBase);
                // The line snapshots SKU, name, unit code and factor as they are now, so later
                // catalog edits do not change the posted document. Its state defaults to sellable
                // when the input gives none, and the Opening, MarkDamaged and correction branches
                // overwrite it.
                var line = new StockAdjustmentLine
                {
                    Id = Ids.New(), AdjustmentId = adj.Id, LineNo = ++lineNo,
                    ProductId = product.Id, ProductUnitId = unit.Id, Sku = product.Sku,
                    Description = product.DisplayName, UnitCode = unit.Code, Factor = unit.FactorToBase,
                    Qty = input.Qty, BaseQty = baseQty,
                    State = (StockState?)input.State ?? StockState.Sellable,
                };
                // Every movement of this line points back to the adjustment and the line id, which
                // is how `OpeningLotsAsync` later finds the movement an opening line received.
                var src = new MovementSource("stock_adjustment", adj.Id, line.Id, adj.BusinessDate, adj.Number);
                // The 40-character limit is checked on the trimmed batch for every kind, even
                // though a batch is kept only for expiry-tracked products on opening or increase.
                if (input.BatchNo is { } batch && batch.Trim().Length > 40)
                    throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                        new Dictionary<string, object?> { [$"lines[{lineNo - 1}].batchNo"] = "Keep the batch number to 40 characters." });
                // Stock taken out may be taken from named lots.
                if (input.FromLots is { Count: > 0 } &&
                    kind is not (AdjustmentKind.Decrease or AdjustmentKind.MarkDamaged or AdjustmentKind.OpeningCorrection))
                    throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                        new Dictionary<string, object?>
                        {
                            [$"lines[{lineNo - 1}].fromLots"] =
                                "Lots are chosen only for stock taken out (written off, marked damaged or an opening stock correction).",
                        });
                // A correction may name the opening line it takes back; on any other kind the
                // field is rejected rather than ignored.
                if (input.CorrectsLineId is not null && kind != AdjustmentKind.OpeningCorrection)
                    throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                        new Dictionary<string, object?>
                        {
                            [$"lines[{lineNo - 1}].correctsLineId"] =
                                "Only an opening stock correction names the opening line it takes back.",
                        });
                // Expiry and batch are kept only when stock comes in on a product that tracks
                // expiry. For anything else both stay null, so `lot` below is null.
                if (product.TrackExpiry &&
                    kind is AdjustmentKind.Opening or AdjustmentKind.Increase)
                {
                    line.ExpiryDate = input.ExpiryDate;
                    line.BatchNo = Lots.CleanBatch(input.BatchNo);
                }
                // A lot covers the whole base quantity of the line; with neither an expiry nor a
                // batch there is no lot at all.
                LotSpec? lot = line.ExpiryDate is not null || line.BatchNo is not null
                    ? new LotSpec(line.ExpiryDate, line.BatchNo, baseQty)
                    : null;
                // Records the quantity as entered in its unit and factor, alongside the base
                // quantity the stock ledger works in.
                var snapshot = new UnitSnapshot(unit.Code, input.Qty, unit.FactorToBase);

                switch (kind)
                {
                    case AdjustmentKind.Opening:
                        // Opening stock must state a cost, which must not be negative; there is no
                        // average-cost fallback as there is for an increase.
                        line.UnitCost = Money.NonNegative(
                            input.UnitCost ?? throw new DomainException("adjustment.cost_required",
                                $"Enter the cost of '{product.DisplayName}' for opening stock."),
                            "unit cost");
                        // The value is the entered quantity times the entered unit's cost, not the
                        // base quantity: 2 boxes at 30 give 60, however many pieces a box holds.
                        line.Value = Money.Round(input.Qty * line.UnitCost);
                        // Opening stock always comes in sellable, whatever state the input named.
                        line.State = StockState.Sellable;
                        // Without a lot the stock is received with the `NoDate` plan; with one it
                        // goes into that lot, and any rest into no-date stock.
                        await stock.ReceiveAsync(actor, adj.LocationId, product.Id, StockState.Sellable, baseQty,
                            line.Value, MovementType.OpeningBalance, src, snapshot, ct,
                            lots: lot is null ? LotPlan.NoDate : LotPlan.Into([lot], LotRest.NoDate));
                        break;

                    case AdjustmentKind.Increase:
                        // A stated cost values the line directly, e.g. 3 units at 4.50 give 13.50.
                        if (input.UnitCost is { } stated)
                        {
                            line.UnitCost = Money.NonNegative(stated, "unit cost");
                            line.Value = Money.Round(input.Qty * stated);
                        }
                        else
                        {
                            // With no cost given, the value comes from the current balance in the
                            // line's own state at this location.
                            var bal = await stock.BalanceAsync(actor.TenantId, adj.LocationId, product.Id, line.State, ct);
                            // An empty or negative balance has no average to take, so the caller
                            // must enter a cost instead.
                            if (bal.QtyBase <= 0)
                                throw new DomainException("adjustment.cost_required",
                                    $"'{product.DisplayName}' has no stock to take an average cost from; enter its cost.");
                            // The average unit cost from the balance's quantity and value, times
                            // the base quantity, rounded.
                            line.Value = Money.Round(Valuation.AverageUnitCost(bal.QtyBase, bal.Value) * baseQty);
                        }
                        // An increase without a lot uses the `Earliest` plan, unlike opening
                        // stock, which uses `NoDate`.
                        await stock.ReceiveAsync(actor, adj.LocationId, product.Id, line.State, baseQty,
                            line.Value, MovementType.Adjustment, src, snapshot, ct,
                            lots: lot is null ? LotPlan.Earliest : LotPlan.Into([lot], LotRest.NoDate));
                        break;

                    case AdjustmentKind.Decrease:
                    {
                        var taken = new List<LotTake>();
                        // The issue returns the value it took out, and that value becomes the
                        // line's value. The lots the caller picked are passed as preferences and
                        // are checked against the base quantity under the line's `fromLots` key.
                        line.Value = await stock.IssueFromAsync(actor, adj.LocationId, product.Id, line.State,
                            product.DisplayName, baseQty, MovementType.Adjustment, src, snapshot, ct,
                            prefer: await StockLots.ChosenAsync(db, stock, adj.LocationId, product.Id, line.State,
                                product.DisplayName, input.FromLots, baseQty, $"lines[{lineNo - 1}].fromLots", ct),
                            taken: taken);
                        // The lots actually drawn are kept for the outbox event.
                        lotsTaken[line.Id] = taken;
                        break;
                    }

                    case AdjustmentKind.OpeningCorrection:
                    {
                        // All checks, valuation and issuing for a correction line happen in
                        // `CorrectLineAsync`, which also sets the line's state, value, cost and
                        // link to the opening line.
                        await CorrectLineAsync(actor, adj, correction!, line, input, product, unit,
                            baseQty, src, snapshot, lotsTaken, lineNo - 1, ct);
                        break;
                    }

                    case AdjustmentKind.MarkDamaged:
                    {
                        // State is shown in the UI as "mark damaged"; the state itself is damaged.
                        line.State = StockState.Damaged;
                        // The lots drawn from sellable stock are collected so the same lots can be
                        // received back in the damaged state.
                        var taken = new List<LotTake>();
                        // Marking damaged always draws from sellable stock, whatever state the
                        // input named, and the returned value becomes the line value.
                        line.Value = await stock.IssueFromAsync(actor, adj.LocationId, product.Id, StockState.Sellable,
                            product.DisplayName, baseQty, MovementType.StateChange, src, snapshot, ct,
                            prefer: await StockLots.ChosenAsync(db, stock, adj.LocationId, product.Id, StockState.Sellable,
                                product.DisplayName, input.FromLots, baseQty, $"lines[{lineNo - 1}].fromLots", ct),
                            taken: taken);
                        // The damaged receipt carries the same quantity and value, and the same
                        // lots that were just issued. No value leaves stock, which is why this
                        // kind posts no journal.
                        await stock.ReceiveAsync(actor, adj.LocationId, product.Id, StockState.Damaged, baseQty,
                            line.Value, MovementType.StateChange, src, snapshot, ct,
                            LotPlan.Into(taken.Select(t => t.ToSpec()), LotRest.NoDate));
                        lotsTaken[line.Id] = taken;
                        break;
                    }
                }
                // Only fully built lines are added; any throw above abandons the whole callback
                // before the document is added.
                adj.Lines.Add(line);
            }
            // The total is the sum of line values; for a correction these are issue values, not
            // the opening values taken back.
            adj.ValueTotal = adj.Lines.Sum(l => l.Value);
            // The document is added only after every line has moved stock, so a failure on any
            // line leaves nothing added.
            db.StockAdjustments.Add(adj);

            // Each kind balances on its total. Opening stock of 60 debits "1200" 60 and credits
            // "3100" 60, an increase credits "5100" instead, and a decrease mirrors the increase.
            var draft = kind switch
            {
                AdjustmentKind.Opening => new JournalDraft()
                    .Debit("1200", adj.ValueTotal)
                    .Credit("3100", adj.ValueTotal),
                AdjustmentKind.Increase => new JournalDraft()
                    .Debit("1200", adj.ValueTotal)
                    .Credit("5100", adj.ValueTotal),
                AdjustmentKind.Decrease => new JournalDraft()
                    .Debit("5100", adj.ValueTotal)
                    .Credit("1200", adj.ValueTotal),
                AdjustmentKind.OpeningCorrection => CorrectionDraft(adj),
                _ => new JournalDraft(),   // mark damaged: no value movement between stock accounts
            };
            // An empty draft, as for marking damaged, posts no journal at all. For a correction,
            // the narration names the corrected opening number.
            if (draft.Lines.Count > 0)
                await journal.PostAsync(actor, clock.BusinessDate(now), "stock_adjustment", adj.Id, adj.Number,
                    kind == AdjustmentKind.OpeningCorrection
                        ? $"Opening stock correction of {adj.CorrectsNumber}: {reason}"
                        : $"{kind}: {reason}",
                    draft, ct);

            // An opening stock correction is audited with every line, so the
            // owner reads what was corrected and by how much.
            if (kind == AdjustmentKind.OpeningCorrection)
                audit.Record(actor, actor.TenantId, "stock_adjustment.opening_correction", "stock_adjustment", adj.Id,
                    null, new
                    {
                        number = adj.Number,
                        corrects = adj.CorrectsNumber,
                        valueTotal = adj.ValueTotal,
                        taken = adj.Lines.Sum(l => l.OpeningValue),
                        lines = adj.Lines.Select(l => new { l.Description, l.BaseQty, l.Value, l.OpeningValue }),
                    }, reason);

            // The confirmation alert: what was committed.
            var place = await StockPlaces.NameAsync(db, adj.LocationId, ct);
            // The event repeats every line in full, including the location's display name and the
            // lots actually drawn (null when none), so a consumer needs no further reads.
            await outbox.AddAsync(actor, "stock_adjustment.posted", "stock_adjustment", adj.Id, new
            {
                id = adj.Id, number = adj.Number, kind = adj.Kind, reason = adj.Reason,
                businessDate = adj.BusinessDate, total = adj.ValueTotal,
                lines = adj.Lines.Select(l => new
                {
                    lineId = l.Id, productId = l.ProductId, unit = l.UnitCode, factor = l.Factor, qty = l.Qty,
                    baseQty = l.BaseQty, unitCost = l.UnitCost, value = l.Value, state = l.State,
                    locationId = adj.LocationId, at = place, productUnitId = l.ProductUnitId,
                    expiryDate = l.ExpiryDate, batchNo = l.BatchNo,
                    lots = lotsTaken.GetValueOrDefault(l.Id) is { Count: > 0 } lt
                        ? lt.Select(t => new { expiryDate = t.ExpiryDate, batchNo = t.BatchNo, qty = t.Qty }).ToList()
                        : null,
                    correctsLineId = l.CorrectsLineId,
                    openingValue = l.OpeningValue,
                }),
                staffId = adj.StaffId, staffName = actor.StaffName,
                commandId = adj.CommandId, correctsId = adj.CorrectsAdjustmentId, correctsNumber = adj.CorrectsNumber,
            }, ct);

            // The result is recorded last, after all writes, so that a retried command id finds
            // this adjustment's id in `ExistingResultAsync`.
            guard.Record(actor, r.CommandId, "stock.adjust", hash, "stock_adjustment", adj.Id);
            return adj.Id;
        }, ct);

        // Read back outside the write callback; `GetAsync` applies no permission check of its own.
        return await GetAsync(actor, id, ct);
    }

    // ---------- the correction's limit and its basis ----------

    /// <summary>
    /// The opening stock being corrected, with each line's quantity and
    /// opening value not yet taken back by posted corrections.
    /// </summary>
    private async Task<Correction> CorrectionAsync(Actor actor, Guid? openingId, CancellationToken ct)
    {
        // A correction must name its opening document; this is the only place the missing id is
        // reported.
        if (openingId is null)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?>
                {
                    ["correctsAdjustmentId"] = "Choose the opening stock document being corrected.",
                });
        var id = openingId.Value;
        // Found only within the actor's tenant; an id from another tenant reads as not found.
        var opening = await db.StockAdjustments.AsNoTracking().Include(a => a.Lines)
            .SingleOrDefaultAsync(a => a.Id == id && a.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Stock adjustment", id);
        // Only the Opening kind can be corrected; an increase, or another correction, is refused
        // even though it is also a stock adjustment.
        if (opening.Kind != AdjustmentKind.Opening)
            throw new DomainException("adjustment.not_opening",
                $"{opening.Number} is not opening stock. Only opening stock is corrected against opening balance equity.");
        // A voided opening has nothing left to correct, so it is refused before any remaining
        // amounts are worked out.
        if (opening.Status == DocumentStatus.Voided)
            throw new DomainException("adjustment.opening_voided",
                $"{opening.Number} was voided: there is nothing of it left to correct.");
        // Sums of base quantity and opening value already taken back, per opening line, by posted
        // corrections.
        var (taken, values) = await CorrectedAsync(opening.Id, ct);
        // Each line's remaining quantity and opening value left are its original amounts minus the
        // corrected sums; a line never corrected keeps its full amounts. For example, 10 base at
        // 50 with 4 taken back at 20 leaves 6 base and 30 of value.
        return new Correction(opening,
            opening.Lines.ToDictionary(l => l.Id, l => l.BaseQty - taken.GetValueOrDefault(l.Id)),
            opening.Lines.ToDictionary(l => l.Id, l => l.Value - values.GetValueOrDefault(l.Id)));
    }

    /// <summary>
    /// What posted corrections of this opening stock have taken back, per
    /// opening line: the base quantity and the opening value.
    /// </summary>
    private async Task<(Dictionary<Guid, decimal> Taken, Dictionary<Guid, decimal> Values)> CorrectedAsync(
        Guid openingId, CancellationToken ct)
    {
        // Only posted corrections of this opening count, so a voided correction's quantity becomes
        // correctable again. Lines without a `CorrectsLineId` are skipped.
        var movements = await (from l in
                (from a in db.StockAdjustments.AsNoTracking()
                    where a.CorrectsAdjustmentId == openingId && a.Status == DocumentStatus.Posted
                    from ln in a.Lines
                    where ln.CorrectsLineId != null
                    select ln)
            select new { Line = l.CorrectsLineId!.Value, l.BaseQty, l.OpeningValue }).ToListAsync(ct);
        // Both results are keyed by the corrected opening line. A line with two corrections of 2
        // and 3 base shows 5 in the first dictionary, with their opening values summed in the
        // second.
        return (movements.GroupBy(l => l.Line).ToDictionary(g => g.Key, g => g.Sum(l => l.BaseQty)),
            movements.GroupBy(l => l.Line).ToDictionary(g => g.Key, g => g.Sum(l => l.OpeningValue)));
    }

    /// <summary>
    /// One line of an opening stock correction: picks the opening line it
    /// takes back, checks what is left of that line and what is in stock,
    /// and issues the quantity at the opening value it carried — or at the
    /// stock's own cost when all stock goes or its value is short of that.
    /// </summary>
    private async Task CorrectLineAsync(Actor actor, StockAdjustment adj, Correction c, StockAdjustmentLine line,
        StockAdjustmentLineInput input, Product product, ProductUnit unit, decimal baseQty,
        MovementSource source, UnitSnapshot snapshot, Dictionary<Guid, List<LotTake>> lotsTaken, int index, CancellationToken ct)
    {
        // The prefix for this line's error keys, e.g. "lines[1]".
        var field = $"lines[{index}]";
        // Only opening lines of the same product, in line order, can be taken back. The order
        // decides which line is picked first when none is named.
        var opening = c.Opening.Lines.Where(l => l.ProductId == product.Id).OrderBy(l => l.LineNo).ToList();
        // A product that is not on the opening document cannot be corrected against it; the error
        // also carries the product id.
        if (opening.Count == 0)
            throw new DomainException("adjustment.not_in_opening",
                $"'{product.DisplayName}' is not on {c.Opening.Number}: only its own items are corrected.",
                new Dictionary<string, object?>
                {
                    [field + ".productId"] = $"Not on {c.Opening.Number}.",
                    ["productId"] = product.Id,
                });
        // A named line wins. Otherwise the first line in order whose remaining quantity covers the
        // request is picked, else the line with the most left. With remaining amounts of 3 and 10,
        // a request of 5 picks the second, and a request of 12 also picks the second and then
        // fails the limit check.
        var chosen = input.CorrectsLineId ?? opening.FirstOrDefault(l => c.Remaining[l.Id] >= baseQty)?.Id
            ?? opening.OrderByDescending(l => c.Remaining[l.Id]).First().Id;
        // A named line id that belongs to another product, or to no line of this opening, is not
        // among `opening` and is reported on `correctsLineId`.
        var openingLine = opening.SingleOrDefault(l => l.Id == chosen);
        if (openingLine is null)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { [field + ".correctsLineId"] = $"That line of {c.Opening.Number} is not '{product.DisplayName}'." });
        // `left` reflects earlier lines of this same request too, because the shared `Remaining`
        // is reduced after each line.
        var left = c.Remaining[openingLine.Id];
        // The message reports the original quantity, what corrections already took back when any
        // did, and the maximum, floored at zero.
        if (baseQty > left)
            throw new DomainException("adjustment.correction_exceeds",
                $"{c.Opening.Number} brought in {Qty.Format(openingLine.BaseQty)} of '{product.DisplayName}'" +
                (left < openingLine.BaseQty ? $", and corrections took back {Qty.Format(openingLine.BaseQty - left)} already" : string.Empty) +
                $": at most {Qty.Format(Math.Max(0m, left))} can be taken back.",
                new Dictionary<string, object?>
                {
                    [field + ".qty"] = $"At most {Qty.Format(Math.Max(0m, left))}.",
                    ["remaining"] = left,
                    ["productId"] = product.Id,
                });

        // The correction may also take no more than the sellable stock now at the opening's
        // location, which can be less than what is left to correct.
        var inStock = await stock.BalanceAsync(actor.TenantId, adj.LocationId, product.Id, StockState.Sellable, ct);
        if (baseQty > inStock.QtyBase)
            throw new DomainException("stock.insufficient",
                $"Only {Qty.Format(Math.Max(0m, inStock.QtyBase))} of '{product.DisplayName}' is in stock: a correction takes back no more than is here.",
                new Dictionary<string, object?>
                {
                    ["productId"] = product.Id, ["available"] = inStock.QtyBase, ["requested"] = baseQty,
                });

        // The value paired with this quantity: the opening value left when
        // the line is taken back whole, otherwise prorated.
        var openingValue = baseQty == left ? c.OpeningValueLeft[openingLine.Id]
            : Money.Round(openingLine.Value * baseQty / openingLine.BaseQty);
        // The issue is priced at the stock's own issue cost when all of the stock goes, or when
        // the opening value exceeds the stock's value. Otherwise it uses the opening value. The
        // difference between the two reaches account "5100" in `CorrectionDraft`.
        var value = baseQty == inStock.QtyBase || openingValue > inStock.Value
            ? Valuation.IssueCost(inStock.QtyBase, inStock.Value, baseQty) : openingValue;
        var taken = new List<LotTake>();
        // Lots picked by the caller are used first; when that gives null, the lots the opening
        // line was received under are preferred instead.
        var lots = await StockLots.ChosenAsync(db, stock, adj.LocationId, product.Id, StockState.Sellable,
            product.DisplayName, input.FromLots, baseQty, $"lines[{index}].fromLots", ct)
            ?? await OpeningLotsAsync(c.Opening.Id, openingLine.Id, ct);
        // Issues the exact quantity at the value fixed above, recording the lots drawn into
        // `taken`.
        await stock.IssueValueAsync(actor, adj.LocationId, product.Id, StockState.Sellable, product.DisplayName,
            baseQty, value, MovementType.OpeningCorrection, source, snapshot, ct, lots, taken);
        lotsTaken[line.Id] = taken;

        // Reducing the shared remaining amounts lets a later line of the same request against the
        // same opening line see only what is left. Taking back the last part then hands over the
        // exact value remaining: a line of 100 over 3 base, taken 1 at a time, books 33.33, 33.33
        // and then 33.34.
        c.Remaining[openingLine.Id] = left - baseQty;
        c.OpeningValueLeft[openingLine.Id] -= openingValue;
        // A correction always takes sellable stock, so the line's state is forced to match.
        line.State = StockState.Sellable;
        line.CorrectsLineId = openingLine.Id;
        line.OpeningValue = openingValue;
        line.Value = value;
        // The unit cost is the opening line's value per base unit times the entered unit's factor:
        // 120 over 24 base is 5, and in a unit of factor 12 gives 60.
        line.UnitCost = Money.Round(openingLine.Value / openingLine.BaseQty * unit.FactorToBase);
    }

    /// <summary>
    /// The lots an opening line was brought in under, read from the
    /// movement that received it; null when there is none.
    /// </summary>
    private async Task<IReadOnlyList<LotSpec>?> OpeningLotsAsync(Guid openingId, Guid lineId, CancellationToken ct)
    {
        // The receiving movement is the positive-quantity one sourced from this opening line. With
        // several, the first found is used, and none gives null.
        var movementId = await db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == "stock_adjustment" && m.SourceId == openingId && m.SourceLineId == lineId
                && m.QtyBase > 0)
            .Select(m => (Guid?)m.Id).FirstOrDefaultAsync(ct);
        // With no receiving movement there are no lots to prefer, and the issue proceeds without
        // them.
        return movementId is { } id ? await StockLots.OfMovementAsync(db, id, ct) : null;
    }

    /// <summary>
    /// The journal of an opening stock correction: opening balance equity
    /// gives up the opening value taken back, inventory the value issued,
    /// and the difference goes to account 5100.
    /// </summary>
    internal static JournalDraft CorrectionDraft(StockAdjustment adj)
    {
        // The opening value taken back is summed from the lines, separately from `ValueTotal`,
        // which holds the values issued.
        var openingValue = adj.Lines.Sum(l => l.OpeningValue);
        // Both figures start the entry, and any gap between them is balanced on account "5100"
        // below.
        var draft = new JournalDraft()
            .Debit("3100", openingValue)
            .Credit("1200", adj.ValueTotal);
        // With 100 taken back and 90 issued, "3100" is debited 100, "1200" credited 90 and "5100"
        // credited 10. With 110 issued, "5100" is debited 10 instead.
        var difference = openingValue - adj.ValueTotal;
        if (difference > 0) return draft.Credit("5100", difference);
        if (difference < 0) return draft.Debit("5100", -difference);
        // Equal amounts leave a two-line entry with no "5100" line.
        return draft;
    }

    /// <summary>
    /// An opening stock document as the basis of a correction: each line
    /// with what corrections have taken back, what is left to correct and
    /// what is on hand.
    /// </summary>
    public async Task<OpeningCorrectableDto> CorrectableAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Reading the basis needs both the adjust and cost-view permissions, since line values and
        // unit costs are returned.
        actor.Require("stock.adjust");
        actor.Require("cost.view");
        // Found only within the actor's tenant, and unlike `CorrectionAsync` a voided opening is
        // still returned, shown as such.
        var a = await db.StockAdjustments.AsNoTracking().Include(x => x.Lines)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Stock adjustment", id);
        // Any kind other than Opening is refused with the same message `CorrectionAsync` uses.
        if (a.Kind != AdjustmentKind.Opening)
            throw new DomainException("adjustment.not_opening",
                $"{a.Number} is not opening stock. Only opening stock is corrected against opening balance equity.");
        // Only the taken-back quantities are needed here; opening values are not shown.
        var (takenById, _) = await CorrectedAsync(a.Id, ct);
        var productIds = a.Lines.Select(l => l.ProductId).Distinct().ToList();
        // On-hand is sellable stock at the opening's location, keyed by product, and is shown
        // beside each line.
        var onHand = (await db.StockBalances.AsNoTracking()
            .Where(b => b.LocationId == a.LocationId && b.State == StockState.Sellable
                && productIds.Contains(b.ProductId))
            .ToListAsync(ct)).ToDictionary(b => b.ProductId, b => b.QtyBase);
        // The base unit of each product, looked up by product id; the line's own unit stands in
        // when the product isn't in the dictionary.
        var baseUnits = (await db.Products.AsNoTracking()
            .Include(p => p.Units).Where(p => productIds.Contains(p.Id))
            .ToListAsync(ct)).ToDictionary(p => p.Id, p => p.Units.FirstOrDefault(u => u.IsBase)?.Id ?? Guid.Empty);
        // The unit cost is value per base unit to 4 places, 0 when the base quantity is 0. What is
        // left to correct is 0 once voided, else base quantity minus what was taken back.
        return new OpeningCorrectableDto(
            a.Id, a.Number, a.BusinessDate, a.Reason, a.Status == DocumentStatus.Voided ? "voided" : "posted",
            a.Lines.OrderBy(l => l.LineNo).Select(l => new OpeningCorrectableLineDto(
                l.Id, l.ProductId, l.ProductUnitId, l.Sku, l.Description, l.UnitCode, l.Factor, l.BaseQty,
                l.Value, l.BaseQty == 0 ? 0 : Math.Round(l.Value / l.BaseQty, 4),
                takenById.GetValueOrDefault(l.Id),
                a.Status == DocumentStatus.Voided ? 0 : l.BaseQty - takenById.GetValueOrDefault(l.Id),
                onHand.GetValueOrDefault(l.ProductId), l.ExpiryDate, l.BatchNo,
                baseUnits.GetValueOrDefault(l.ProductId, l.ProductUnitId))).ToList());
    }

    public async Task<StockAdjustmentDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Found only within the actor's tenant; no permission is checked here, so callers such as
        // `DetailAsync` check first.
        var a = await db.StockAdjustments.AsNoTracking().Include(x => x.Lines)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Stock adjustment", id);
        // `SingleAsync` expects the recorded staff member to exist.
        var staff = await db.Staff.AsNoTracking().Where(s => s.Id == a.StaffId)
            .Select(s => s.DisplayName).SingleAsync(ct);
        // A voided document keeps the journal that removed its value: the
        // document carries the entry's number.
        string? journalNumber = a.Status == DocumentStatus.Voided
            ? await db.JournalEntries.AsNoTracking()
                .Where(e => e.SourceType == "stock_adjustment_void" && e.SourceId == a.Id)
                .Select(e => e.Number)
                .FirstOrDefaultAsync(ct)
            : null;
        // Only a voided document carries a journal number, taken from the first void entry found.
        return ToDto(a, staff, journalNumber);
    }

    public async Task<StockAdjustmentDto> DetailAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // The same read as `GetAsync`, gated on stock and cost view because line values and costs
        // are returned.
        actor.Require("stock.view");
        actor.Require("cost.view");
        return await GetAsync(actor, id, ct);
    }

    public async Task<IReadOnlyList<StockAdjustmentDto>> ListAsync(Actor actor, int take, CancellationToken ct,
        DateOnly? from = null, DateOnly? to = null, string? kind = null, string? status = null)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        // Lines are loaded with each document because `ToDto` maps them.
        var query = db.StockAdjustments.AsNoTracking().Include(x => x.Lines)
            .Where(x => x.TenantId == actor.TenantId);
        // Both bounds include their own day: from and to the same date gives that single business
        // date.
        if (from is { } f) query = query.Where(x => x.BusinessDate >= f);
        if (to is { } t) query = query.Where(x => x.BusinessDate <= t);
        if (!string.IsNullOrWhiteSpace(kind))
        {
            // Only these five lowercase names are accepted; any other non-blank kind fails
            // validation instead of being ignored.
            var wanted = kind switch
            {
                "opening" => AdjustmentKind.Opening,
                "increase" => AdjustmentKind.Increase,
                "decrease" => AdjustmentKind.Decrease,
                "mark_damaged" => AdjustmentKind.MarkDamaged,
                "opening_correction" => AdjustmentKind.OpeningCorrection,
                _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?> { ["kind"] = "Choose opening, increase, decrease, mark_damaged or opening_correction." }),
            };
            query = query.Where(x => x.Kind == wanted);
        }
        // No status returns both posted and voided documents; any value other than "posted" or
        // "voided" fails.
        query = status switch
        {
            null or "" => query,
            "voided" => query.Where(x => x.Status == DocumentStatus.Voided),
            "posted" => query.Where(x => x.Status == DocumentStatus.Posted),
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["status"] = "Choose posted or voided." }),
        };
        // The newest posted come first, and `take` is clamped, so 0 becomes 1 and 1000 becomes
        // 500.
        var list = await query.OrderByDescending(x => x.PostedAtUtc)
            .Take(Math.Clamp(take, 1, 500)).ToListAsync(ct);
        var staffIds = list.Select(a => a.StaffId).Distinct().ToList();
        // Staff names are fetched in one query; a missing staff member shows an empty name.
        var names = await db.Staff.AsNoTracking().Where(s => staffIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);
        return list.Select(a => ToDto(a, names.GetValueOrDefault(a.StaffId, string.Empty))).ToList();
    }

    /// <summary>
    /// Void details appear only when the document is voided and has a void time. Missing void names
    /// and reasons become empty strings, and the journal number is passed only by `GetAsync`.
    /// </summary>
    private static StockAdjustmentDto ToDto(StockAdjustment a, string staff, string? journalNumber = null) =>
        new(a.Id, a.Number, (AdjustmentKindDto)a.Kind, a.Reason, a.BusinessDate, a.PostedAtUtc, a.ValueTotal, staff,
            a.Lines.OrderBy(l => l.LineNo).Select(l => new StockAdjustmentLineDto(
                l.ProductId, l.Sku, l.Description, l.UnitCode, l.Qty, l.BaseQty, l.UnitCost, l.Value, (StockStateDto)l.State,
                l.OpeningValue, l.CorrectsLineId)).ToList(),
            a.Status == DocumentStatus.Voided ? "voided" : "posted",
            a.Status == DocumentStatus.Voided && a.VoidedAtUtc is { } voidedAt
                ? new DocumentVoidDto(voidedAt, a.VoidedByName ?? string.Empty, a.VoidReason ?? string.Empty,
                    0, journalNumber)
                : null,
            a.CorrectsAdjustmentId, a.CorrectsNumber);

    /// <summary>The opening document being corrected, and what earlier corrections have already taken.</summary>
    private sealed record Correction(
        StockAdjustment Opening, Dictionary<Guid, decimal> Remaining, Dictionary<Guid, decimal> OpeningValueLeft);
}
