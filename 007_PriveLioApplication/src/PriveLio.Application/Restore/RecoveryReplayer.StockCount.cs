/*
 * Replays an archived stock count onto this PC, reusing a count row that is already here unless it
 * is posted. Counted figures are written onto count lines. Each line's variance, per lot when the
 * line has lots, is then moved into or out of sellable stock at the count's location, and its
 * value is gathered as gain or loss. The count is stamped posted, and one journal entry carries
 * its gain and loss.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;

namespace PriveLio.Application.Restore
{
    public sealed partial class RecoveryReplayer
    {
        /// <summary>
        /// Recreates an archived stock count, books the variance of each of its lines into stock
        /// and posts the count's gain and loss, unless the count is already posted.
        /// </summary>
        /// <param name="p">Event payload (a stock count with its lines).</param>
        /// <param name="ct">Cancellation.</param>
        private async Task CountAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
        {
            var id = Payload.Id(p, "id");

            // The count is loaded tracked, with its lines and their lots, so a draft row found
            // here is updated rather than added again.
            StockCount? count = await _db.StockCounts.Include(c => c.Lines).ThenInclude(l => l.Lots)
                .SingleOrDefaultAsync(c => c.Id == id, ct);
            // The row already holds the document's final shape. Nothing new applies, and the
            // accounting the first run of this event wrote is still the entry on the books.
            if (count is { Status: StockCountStatus.Posted })
                return;

            // The staff member is read from the payload's postedBy and staffName fields.
            var counter = await ActorAsync(owner, e, p, ct, "postedBy", "staffName");
            var st = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);

            var lines = Payload.Each(p, "lines").ToList();

            // The warehouse an event belongs to: its own archived warehouse, or - for an archive
            // from before documents spoke of warehouses at all - the one warehouse the business
            // books everything in, which is exactly what every one of those documents' stock went to.
            Guid location = Payload.GuidOrNull(p, "locationId")
                            ?? lines.Select(l => Payload.GuidOrNull(l, "locationId")).FirstOrDefault(l => l.HasValue)
                            ?? st.DefaultLocationId;
            var date = Payload.Date(p, "businessDate");

            // Only a count missing from this PC is created. An existing draft keeps its creation
            // fields.
            if (count == null)
            {
                count = new StockCount
                {
                    Id = id,
                    TenantId = owner.TenantId,
                    BranchId = owner.BranchId,
                    LocationId = location,
                    Number = Payload.Str(p, "number"),
                    Name = Payload.StrOrNull(p, "name") ?? "Stock count",
                    CreatedAtUtc = Payload.TimeOrNull(p, "createdAtUtc") ?? e.OccurredAtUtc,
                    CreatedBy = counter.StaffId
                };
                _db.StockCounts.Add(count);
            }

            // Entries under "counted" only record figures on count lines and move no stock. A line
            // also listed under "lines" gets its figures overwritten there.
            foreach (var ln in Payload.Each(p, "counted"))
            {
                Product product = await ProductOfAsync(Payload.Get<Guid>(ln, "productId"), "stock count", ct);

                CountLineFor(count, ln, product);
            }

            // These sums are used only when the payload carries no gain or loss value of its own.
            decimal gain = decimal.Zero;
            decimal loss = decimal.Zero;

            foreach (var line in lines)
            {
                var product = await ProductOfAsync(
                    Payload.Get<Guid>(line, "productId"), "stock count", ct);
                var paper = CountLineFor(count, line, product);
                var source = new MovementSource(
                    "stock_count", id, paper.Id, date, count.Number);

                var those = Payload.Each(line, "lots").ToList();
                // When a line has lots, each lot's variance is booked on its own, and the
                // line-level variance is skipped by the continue below.
                if (those.Count > 0)
                {
                    foreach (var lot in those)
                    {
                        // A lot with a missing or zero variance moves nothing. The lot spec
                        // carries the absolute quantity either way.
                        var qty = Payload.Dec(lot, "varianceQty", decimal.Zero);
                        var spec = new LotSpec(
                            Payload.DateOrNull(lot, "expiryDate"),
                            Payload.StrOrNull(lot, "batchNo"),
                            Math.Abs(qty));
                        if (qty < decimal.Zero)
                        {
                            loss += -await _stock.IssueFromAsync(
                                counter, location, product.Id, StockState.Sellable,
                                paper.Description, -qty,
                                MovementType.CountAdjustment, source,
                                new UnitSnapshot(paper.BaseUnitCode, -qty, decimal.One),
                                ct, [spec]);
                        }
                        else if (qty > decimal.Zero)
                        {
                            // A lot gain is valued at the current average unit cost of sellable
                            // stock here. For example, an average of 25 and 3 units gives 75. With
                            // no stock on hand, the value is zero.
                            StockBalance balance = await _stock.BalanceAsync(
                                owner.TenantId, location, product.Id, StockState.Sellable, ct);
                            decimal value = balance.QtyBase > decimal.Zero
                                ? Money.Round(Valuation.AverageUnitCost(balance.QtyBase, balance.Value) * qty)
                                : decimal.Zero;
                            await _stock.ReceiveAsync(
                                counter, location, product.Id, StockState.Sellable,
                                qty, value, MovementType.CountAdjustment, source,
                                new UnitSnapshot(paper.BaseUnitCode, qty, decimal.One), ct,
                                LotPlan.Into([spec], LotRest.NoDate));
                            gain += value;
                        }
                    }
                    continue;
                }

                // A line with no variance recorded counts as zero and moves no stock.
                var variance = paper.VarianceQty ?? decimal.Zero;
                if (variance < decimal.Zero)
                {
                    // A loss line carries a negative value. For example, variance -2 with value
                    // -80 issues 2 units worth 80 and adds 80 to the loss.
                    await _stock.IssueValueAsync(
                        counter, location, product.Id, StockState.Sellable,
                        paper.Description, -variance, -paper.Value,
                        MovementType.CountAdjustment, source,
                        new UnitSnapshot(
                            paper.BaseUnitCode, -variance, decimal.One), ct);
                    loss += -paper.Value;
                }
                else if (variance > decimal.Zero)
                {
                    // A gain without lots is received at the line's recorded value into the
                    // earliest lot.
                    await _stock.ReceiveAsync(
                        counter, location, product.Id, StockState.Sellable,
                        variance, paper.Value, MovementType.CountAdjustment, source,
                        new UnitSnapshot(
                            paper.BaseUnitCode, variance, decimal.One), ct,
                        LotPlan.Earliest);
                    gain += paper.Value;
                }
            }

            count.Status = StockCountStatus.Posted;
            count.BusinessDate = date;
            count.PostedAtUtc = Payload.TimeOrNull(p, "postedAtUtc") ?? e.OccurredAtUtc;
            count.PostedBy = counter.StaffId;
            count.Reason = Payload.StrOrNull(p, "reason") ?? "Counted on the old store PC";
            count.CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId;

            // Totals from the payload take precedence over the sums built above.
            count.GainValue = Payload.Dec(p, "gainValue", gain);
            count.LossValue = Payload.Dec(p, "lossValue", loss);
            count.Version++;
            {
                JournalDraft draft = new JournalDraft();
                const string InventoryShrinkage = "5100";
                // A gain debits inventory (1200) and credits InventoryShrinkage, while a loss does
                // the reverse. Both can appear on one entry.
                if (count.GainValue > decimal.Zero)
                {
                    draft.Debit("1200", count.GainValue)
                        .Credit(InventoryShrinkage, count.GainValue);
                }
                if (count.LossValue > decimal.Zero)
                {
                    decimal rity = count.LossValue;
                    draft.Debit(InventoryShrinkage, rity)
                        .Credit("1200", rity);
                }
                // A count with neither gain nor loss posts no journal entry.
                if (draft.Lines.Count > 0)
                    await _journal.PostAsync(counter, date, "stock_count",
                        id, count.Number,
                        $"Stock count {count.Name}: {count.Reason}", draft, ct);
            }
        }

        /// <summary>The count's line for a counted product (the one the payload names, else a new one), with the counted figures.</summary>
        private static StockCountLine CountLineFor(StockCount count, JsonElement l, Product product)
        {
            var lineId = Payload.GuidOrNull(l, "id");
            // A line is matched by its payload id when one is given, else by product, so a line
            // without an id reuses the first line for that product.
            var line = count.Lines.FirstOrDefault(x => lineId is { } i ? x.Id == i : x.ProductId == product.Id);
            if (line is null)
            {
                // A new line is numbered after the existing ones. Its description fields fall back
                // to the product's own.
                line = new StockCountLine
                {
                    Id = lineId ?? Ids.New(), CountId = count.Id, LineNo = count.Lines.Count + 1, ProductId = product.Id,
                    Sku = Payload.StrOrNull(l, "sku") ?? product.Sku,
                    Description = Payload.StrOrNull(l, "description") ?? product.DisplayName,
                    BaseUnitCode = Payload.StrOrNull(l, "baseUnitCode") ?? product.BaseUnit.Code,
                };
                count.Lines.Add(line);
            }
            // The figures are replaced on every call, and a missing one becomes null or, for
            // value, zero.
            line.CountedQty = Payload.DecOrNull(l, "countedQty");
            line.BookQtyAtCount = Payload.DecOrNull(l, "bookQtyAtCount");
            line.VarianceQty = Payload.DecOrNull(l, "varianceQty");
            line.Value = Payload.Dec(l, "value", 0m);
            // The counted time is kept as it was when the payload lacks one.
            line.CountedAtUtc = Payload.TimeOrNull(l, "countedAtUtc") ?? line.CountedAtUtc;
            return line;
        }
    }
}
