/*
 * Loads one sale for display. It reads the sale with its lines and payments, then its counter,
 * fiscal document, returns and reprint count, plus the open khata charge when the sale is a posted
 * credit bill. All of these are merged into the DTO that ToDto builds. An optional staff id limits
 * the read to that person's own bills.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Fiscal;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using PriveLio.Application.Parties;
using PriveLio.Application.Fiscal;
using PriveLio.Application.Identity;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

public sealed partial class SaleService
{
    /// <summary>Get one tenant sale with lines, payments, and any void.</summary>
    private async Task<SaleDto> LoadAsync(Actor actor, Guid id, Guid? onlyStaffId, CancellationToken ct)
    {
        // A sale of another tenant is reported as not found, the same as a missing id.
        var s = await db.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.Payments)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Sale", id);
        if (onlyStaffId is { } only && s.StaffId != only)
            throw new PermissionDeniedException("reports.view");           // own sales only — do not reveal others

        var counter = await db.Counters.AsNoTracking().SingleAsync(c => c.Id == s.CounterId, ct);
        var fiscalDoc = await fiscal.ForSaleAsync(s.Id, ct);
        // Returns are read oldest first, so their summaries come in posting order.
        var returns = await db.SaleReturns.AsNoTracking().Include(r => r.Lines)
            .Where(r => r.SaleId == s.Id && r.TenantId == actor.TenantId)
            .OrderBy(r => r.PostedAtUtc).ToListAsync(ct);
        // Copy number 0 is not counted, so only copies printed after it add to the reprint count.
        var reprints = await db.PrintJobs.AsNoTracking()
            .CountAsync(j => j.DocumentType == "sale" && j.DocumentId == s.Id && j.CopyNumber > 0, ct);

        var dto = ToDto(s, counter.Code);

        // Ledger-awareness: a credit sale shows what the khata actually carries
        // (a part-paid one: this bill's open value and its settlements).
        var now = s.OnAccountAmount > decimal.Zero && s.CustomerId is not null && s.Status == DocumentStatus.Posted
            ? (await PriveLio.Application.Parties.OpenItems.ChargesAsync(db, actor.TenantId, PartyType.Customer, s.CustomerId.Value, ct))
                .FirstOrDefault(c => c.SourceType == "sale" && c.SourceId == s.Id)
            : null;

        // KhataDue and Settlements stay null unless the sale is a posted credit bill with a
        // customer and a matching open charge. The buyer's phone is masked for users without
        // parties.edit, and the void's FBR receipt is looked up only when the sale has a void.
        dto = dto with
        {
            KhataDue = now?.Due,
            Settlements = now?.Settlements,
            BuyerPhone = actor.Can("parties.edit") ? s.BuyerPhone
                         : PriveLio.Contracts.V1.WalkInBuyer.MaskPhone(s.BuyerPhone),
            Void = dto.Void is null ? null : dto.Void with { Fbr = FiscalService.ReceiptOf(await fiscal.ForVoidAsync(s.Id, ct)) },
            FiscalMode = fiscalDoc is null ? null : FiscalService.ModeName(fiscalDoc.Mode),
            FiscalReference = fiscalDoc?.ProviderReference,
            Fbr = FiscalService.ReceiptOf(fiscalDoc),
            ReprintCount = reprints,
            Returns = await ReturnService.SummariesAsync(db, returns, ct),
            Approval = await PriveLio.Application.Identity.ApprovalService.NoteAsync(db, "sale", s.Id, ct),
        };
        return dto;
    }
}
