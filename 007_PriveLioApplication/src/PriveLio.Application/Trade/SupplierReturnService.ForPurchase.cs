/*
 * Turns a list of supplier returns into transfer objects and adds the staff name, a credit note
 * number and a voiding journal number to each. Each lookup is one query over all the given return
 * ids, and its results are matched to each return in memory.
 */
using PriveLio.Application;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

public sealed partial class SupplierReturnService
{
    public async Task<IReadOnlyList<SupplierReturnDto>> ListForPurchaseAsync(
        IReadOnlyList<SupplierReturn> returns, CancellationToken ct)
    {
        var ids = returns.Select(r => r.Id).ToList();
        // A return with several notes shows the first one loaded, and a return with none gets
        // null.
        var notes = await _db.SupplierCreditNotes.AsNoTracking().Where(c => ids.Contains(c.ReturnId)).ToListAsync(ct);
        // A journal entry whose source is the return under VoidSource marks that return as voided,
        // and its number is shown.
        var voids = await _db.JournalEntries.AsNoTracking()
            .Where(e => e.SourceType == VoidSource && ids.Contains(e.SourceId))
            .Select(e => new { e.SourceId, e.Number }).ToListAsync(ct);
        var staffIds = returns.Select(r => r.StaffId).Distinct().ToList();
        // A staff id with no matching row gives a null name rather than an error.
        var names = await _db.Staff.AsNoTracking().Where(s => staffIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);
        return returns.Select(r => new SupplierReturnDto(
            r.Id, r.OrgId, r.BranchId, r.PurchaseId, r.AccountingEntityId, r.CurrencyCode,
            r.ReturnDate, r.TerminationReason, r.Notes, r.StaffId, names.GetValueOrDefault(r.StaffId),
            r.PostedAtUtc, r.CreatedAtUtc, r.GoodsPhysicallyReturned, r.GoodsNotReturnedReason,
            notes.FirstOrDefault(c => c.ReturnId == r.Id)?.Number,
            voids.FirstOrDefault(v => v.SourceId == r.Id)?.Number)).ToList();
    }
}
