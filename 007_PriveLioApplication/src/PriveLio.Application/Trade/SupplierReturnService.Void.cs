/*
 * Voids a posted supplier return and keeps it with its lines. After an idempotency check, it
 * refuses a missing reason, an already voided return or one with credit notes. It then traces the
 * return's outgoing stock movements by source and receives each one back into the lots it drew
 * from. It posts a line-by-line reversal of the return's journal entry, marks the return voided,
 * and adds an audit record, an outbox message and the command record before one SaveChangesAsync.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Goods sent back to a supplier and the credit they earn.
/// </summary>
public sealed partial class SupplierReturnService
{
    // --- Void ---------------------------------------------------------------------------------

    /// <summary>
    /// Un-posts a goods return: the stock it took out is put back into the lots it came from,
    /// its journal entry is reversed, and the document is kept with its lines.
    /// </summary>
    private async Task<Guid> VoidReturnAsync(Actor actor, Guid returnId, VoidDocumentRequest r, CancellationToken ct)
    {
        // The hash covers the return id and the whole request, so the guard can tell a true repeat
        // from the same CommandId sent with other content.
        var hash = RequestHash.Of(new { returnId, r });

        // A command already carried out returns its earlier result, and nothing below runs again.
        if ((await _guard.ExistingResultAsync(r.CommandId, "supplier_return.void", hash, ct)) is { } done)
            return done;

        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new DomainException("supplier_return.void_reason_required",
                "Enter the reason for voiding the return.",
                new Dictionary<string, object?> { ["reason"] = "Say why (the supplier refused the goods, entered twice, the wrong supplier…)." });
        // The trimmed reason is the one stored, audited, published and written into the journal
        // memo.
        var reason = r.Reason.Trim();

        // Filtering on the actor's tenant makes another tenant's return look the same as one that
        // does not exist.
        var ret = await _db.SupplierReturns.Include(x => x.Lines)
                    .SingleOrDefaultAsync(x => x.Id == returnId && x.TenantId == actor.TenantId, ct)
                  ?? throw new NotFoundException("Supplier return", returnId);

        // Refusing a second void keeps the stock from being received back twice and the journal
        // from being reversed twice.
        if (ret.Status == DocumentStatus.Voided)
            throw new DomainException("supplier_return.already_voided", $"{ret.Number} is already voided.");

        // Any credit note against the return blocks the void. Their numbers, oldest posting first,
        // go into the message and the error details.
        var credited = await _db.SupplierCreditNotes.AsNoTracking()
            .Where(c => c.ReturnId == ret.Id)
            .OrderBy(c => c.PostedAtUtc)
            .Select(c => c.Number)
            .ToListAsync(ct);
        if (credited.Count > 0)
            throw new DomainException("supplier_return.void_credited",
                $"{ret.Number} cannot be voided: {ret.SupplierName}'s credit note is recorded against it ({string.Join(", ", credited)}). What they credited stands; " +
                "goods they send back again are received on a new bill.",
                new Dictionary<string, object?> { ["creditNotes"] = credited });

        // One clock reading serves the void stamp, the business date and the outbox payload, so
        // they agree.
        var now = _clock.UtcNow;
        var date = _clock.BusinessDate(now);
        const string source = "supplier_return";

        // The movements this return wrote, traced by source rather than stored.
        var movements = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == source && m.SourceId == ret.Id && m.QtyBase < 0)
            .OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.Id)
            .ToListAsync(ct);

        // For each one, the lots the stockout drew from, and the stock put back into them.
        var back = new Dictionary<Guid, IReadOnlyList<LotSpec>>();
        foreach (var m in movements)
        {
            // The lots are read before stock is put back, and they are kept in back for the outbox
            // payload.
            back[m.Id] = await StockLots.OfMovementAsync(_db, m.Id, ct);
            // Negating the stockout's figures turns, say, QtyBase -6 with Value -90 into a receipt
            // of 6 base units worth 90. The receipt is tagged with the void source, the return id
            // and the original line id.
            await _stock.ReceiveAsync(
                actor, m.LocationId, m.ProductId, m.State,
                -m.QtyBase, -m.Value, MovementType.Adjustment,
                new MovementSource(VoidSource, ret.Id, m.SourceLineId, date),
                new UnitSnapshot(m.UnitCode, m.UnitQty, m.Factor), ct,
                LotPlan.Into(back[m.Id], LotRest.NoDate));
        }

        // The journal: the return's own entry, reversed line by line.
        var original = await _db.JournalEntries.Include(e => e.Lines).AsNoTracking()
            .SingleOrDefaultAsync(e => e.SourceType == source && e.SourceId == ret.Id
                && e.ReversalOfId == null, ct);
        // Stays null when the return has no journal entry or its entry has no lines. In that case
        // nothing is posted and the audit's journalNumber is null.
        JournalEntry? jrn = null;
        if (original?.Lines is { Count: > 0 })
        {
            var rev = new JournalDraft();
            // Each line goes in with debit and credit swapped on the same account and party. A
            // line debiting 500 gives a credit of 500 and a debit of 0.
            foreach (var l in original.Lines.OrderBy(l => l.LineNo))
                rev.Debit(l.AccountCode, l.Credit, l.PartyType, l.PartyId, l.ShiftId, l.Tender)
                   .Credit(l.AccountCode, l.Debit, l.PartyType, l.PartyId, l.ShiftId, l.Tender);
            jrn = await _journal.PostAsync(actor, date, VoidSource, ret.Id,
                $"{ret.Number}-V", $"Void {ret.Number}: {reason}", rev, ct);
            // Links the reversal to the entry it undoes; the lookup above skips entries that carry
            // such a link.
            jrn.ReversalOfId = original.Id;
        }

        ret.Status = DocumentStatus.Voided;
        ret.VoidedAtUtc = now;
        // An empty staff id is stored as no staff id.
        ret.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        ret.VoidedByName = actor.StaffName;
        ret.VoidReason = reason;

        _audit.Record(actor, actor.TenantId, "supplier_return.void", "supplier_return", ret.Id,
            new { status = "posted" },
            new { status = "voided", number = ret.Number, supplierName = ret.SupplierName, claimTotal = ret.ClaimTotal, costTotal = ret.CostTotal, journalNumber = jrn?.Number },
            reason);
        var place = await StockPlaces.NameAsync(_db, ret.LocationId, ct);
        // Each line repeats the stockout's own QtyBase and Value, so both are negative, together
        // with the lots they went back into.
        await _outbox.AddAsync(actor, "supplier_return.voided", "supplier_return", ret.Id,
            new
            {
                returnId = ret.Id, number = ret.Number, supplierId = ret.SupplierId,
                businessDate = ret.BusinessDate, voidedAtUtc = now, voidedDate = date, reason, ret.ClaimTotal, ret.CostTotal,
                // What came back in: one row per movement reversed, with the lots it went into.
                lines = movements.Select(m => new { ret.LocationId, m.ProductId, m.QtyBase, m.Value, state = m.State, m.SourceLineId, place,
                    batches = back[m.Id].Select(l => new { expiry = l.ExpiryDate, batch = l.BatchNo, qty = l.Qty }).ToList() }),
                voidedBy = ret.VoidedBy, voidedByName = ret.VoidedByName, commandId = r.CommandId},
            ct, 2);
        // Recording the command under the same name and hash sends a repeat to the early return at
        // the top.
        _guard.Record(actor, r.CommandId, "supplier_return.void", hash, "supplier_return", ret.Id);
        await _db.SaveChangesAsync(ct);

        return ret.Id;
    }
}
