/*
 * Records what a supplier credited against a posted supplier return, and can write off whatever
 * stays unpaid. A repeated command with the same hash returns the note it already created.
 * Otherwise the open amount is the claim total less every earlier note's credit and write-off, and
 * that bounds the new credit. A validated request adds a numbered note, posts a balanced journal,
 * queues an outbox event and records the command.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

public sealed partial class SupplierReturnService
{
    /// <summary>
    /// The return posting debits 1150 with the claim total. These postings credit it back, moving
    /// the credited part to the payable account and the written-off part to cost of returns.
    /// </summary>
    private const string PayableAccount = "2000", BookedPayableAccount = "1150", CostOfReturnsAccount = "5200";

    private async Task<Guid> ApplySupplierCreditAsync(Actor actor, Guid returnId, PostSupplierCreditRequest r, CancellationToken ct)
    {
        // The same command id with the same hash returns the earlier note id instead of posting a
        // second note.
        var hash = RequestHash.Of(r);
        var existing = await _guard.ExistingResultAsync(r.CommandId, "supplier_credit.post", hash, ct);
        if (existing is not null) return existing.Value;

        var ret = await _db.SupplierReturns.AsNoTracking().SingleOrDefaultAsync(x => x.Id == returnId && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Supplier return", returnId);
        if (ret.Status == DocumentStatus.Voided)
            throw new DomainException("supplier_return.voided",
                $"{ret.Number} was voided: the goods came back and nothing is claimed on it.");
        // The amount must be exact money and not negative. Zero is allowed here because a pure
        // write-off can carry it.
        Money.Exact(r.Amount, "amount");
        if (r.Amount < 0) throw new DomainException("supplier_credit.negative", "Enter the amount the supplier credited.");

        var credits = await _db.SupplierCreditNotes.AsNoTracking()
            .Where(c => c.ReturnId == ret.Id).Select(c => new { c.Amount, c.WrittenOff }).ToListAsync(ct);
        // Write-offs count as settled too. Example: a claim of 1000 with earlier notes crediting
        // 300 and writing off 0 leaves 700 open, so a credit of 750 is refused.
        var open = ret.ClaimTotal - credits.Sum(c => c.Amount + c.WrittenOff);
        if (open <= 0) throw new DomainException("supplier_credit.settled", $"{ret.Number} is already settled.");
        if (r.Amount > open)
            throw new DomainException("supplier_credit.exceeds_claim",
                $"Rs {Money.Format(open)} of {ret.Number} is still open. A larger credit is not for these goods; record it separately.",
                new Dictionary<string, object> { ["open"] = open, ["amount"] = r.Amount });

        // With WriteOffRest this note closes the whole open balance. Example: 700 open and 500
        // credited gives a write-off of 200. Without the flag the write-off stays 0 and 200
        // remains open.
        var writeOff = r.WriteOffRest ? open - r.Amount : 0;
        if (r.Amount == 0 && writeOff == 0)
            throw new DomainException("supplier_credit.nothing", "Enter the amount credited, or write off the rest.");
        // A write-off must carry its reason, which is kept trimmed in the note's Notes.
        if (writeOff > 0 && string.IsNullOrWhiteSpace(r.Notes))
            throw new DomainException("supplier_credit.reason_required", "Say why the rest is written off (e.g. supplier rejected 2 damaged packs).");

        var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
        var at = _clock.UtcNow;
        var day = _clock.BusinessDate(at);
        var note = new SupplierCreditNote
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
            SupplierId = ret.SupplierId, SupplierName = ret.SupplierName, ReturnId = ret.Id,
            SupplierReference = string.IsNullOrWhiteSpace(r.SupplierReference) ? null : r.SupplierReference.Trim(),
            Amount = r.Amount, WrittenOff = writeOff,
            Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim(),
            BusinessDate = day, PostedAtUtc = at, CommandId = r.CommandId, StaffId = actor.StaffId
        };
        // Note numbers run per tenant and branch under the branch code with a CN suffix.
        note.Number = await _num.NextAsync(actor.TenantId, actor.BranchId, null, "supplier_credit", branch.Code + "-CN", ct);
        _db.SupplierCreditNotes.Add(note);

        // A supplier credit amount of zero is not in scope — a line only exists for money moved.
        var journal = new JournalDraft();
        if (note.Amount > 0)
            journal.Debit(PayableAccount, note.Amount, PartyType.Supplier, ret.SupplierId)
                   .Credit(BookedPayableAccount, note.Amount, PartyType.Supplier, ret.SupplierId);

        // In the example, 500 is debited to payable and credited to 1150, and 200 is debited to
        // cost of returns and credited to 1150, so 700 of the return's 1150 balance is cleared.
        if (writeOff > 0) journal.Debit(CostOfReturnsAccount, writeOff).Credit(BookedPayableAccount, writeOff, PartyType.Supplier, ret.SupplierId);

        await _journal.PostAsync(actor, day, "supplier_credit", note.Id, note.Number,
            $"Credit from {ret.SupplierName} for {ret.Number}{(note.SupplierReference is null ? string.Empty : $" ({note.SupplierReference})")}",
            journal, ct);

        await _outbox.AddAsync(actor, "supplier_credit.posted", "supplier_credit", note.Id, new
        {
            note.Id, note.Number, note.SupplierId, note.ReturnId, note.Amount, note.WrittenOff, note.BusinessDate,
            note.SupplierReference, note.Notes, note.StaffId, actor.StaffName, note.CommandId
        }, ct);

        // The command is recorded last so that its id and hash point at this note, which the check
        // at the top finds on a repeat.
        _guard.Record(actor, r.CommandId, "supplier_credit.post", hash, "supplier_credit", note.Id);
        return note.Id;
    }
}
