using PriveLio.Domain.Accounting;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    // Voids a source by posting a reversing entry against its original
    // (non-reversal) journal entry: every line is swapped debit-for-credit.
    // A supplier's payable lines (2000) may be redirected to another supplier.
    // With keepShifts, shift-bound cash lines (1000) move to the given drawer
    // and shift and tender are kept; otherwise both are dropped.
    // Returns null when the source has no posted entry with lines.
    private async Task<JournalEntry?> ReverseAsync(Actor actor, string sourceType, Guid sourceId,
        string voidSource, string number, string reason, Guid? drawer = null, DateOnly reversalDate = default,
        CancellationToken ct = default, bool tillReversal = false, Guid? supplierToLedger = null)
    {
        JournalEntry? orig = await _db.JournalEntries.AsNoTracking().Include(e => e.Lines)
            .SingleOrDefaultAsync(e => e.SourceType == sourceType && e.SourceId == sourceId
                && e.ReversalOfId == null, ct);
        if (orig is null || orig.Lines.Count == 0)
        {
            return null;
        }

        JournalDraft draft = new();
        foreach (JournalLine l in orig.Lines.OrderBy(l => l.LineNo))
        {
            Guid? partyId = supplierToLedger is { } supplierId && l.PartyType == PartyType.Supplier && l.AccountCode == "2000"
                ? supplierId : l.PartyId;
            if (tillReversal)
            {
                Guid? shiftId = l.AccountCode == "1000" && l.ShiftId.HasValue ? drawer : l.ShiftId;
                draft.Debit(l.AccountCode, l.Credit, l.PartyType, partyId, shiftId, l.Tender)
                    .Credit(l.AccountCode, l.Debit, l.PartyType, partyId, shiftId, l.Tender);
            }
            else
            {
                draft.Debit(l.AccountCode, l.Credit, l.PartyType, partyId, null, null)
                    .Credit(l.AccountCode, l.Debit, l.PartyType, partyId, null, null);
            }
        }
        JournalEntry reversal = await _journal.PostAsync(actor, reversalDate, voidSource, sourceId,
            $"{number}-V", $"Void {number}: {reason}", draft, ct);
        reversal.ReversalOfId = orig.Id;
        return reversal;
    }
}
