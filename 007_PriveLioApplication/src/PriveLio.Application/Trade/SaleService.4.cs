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
    public async Task<SaleDto> GetAsync(Guid id, Actor actor, CancellationToken ct, Guid? onlyStaffId = null)
    {
        var s = await gmd.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.Payments)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Sale", id);
        if (onlyStaffId is { } only && s.StaffId != only)
            throw new PermissionDeniedException("reports.view");           // own sales only — do not reveal others

        var counter = await gmd.Counters.AsNoTracking().SingleAsync(c => c.Id == s.CounterId, ct);
        var fiscal = await gmm.ForSaleAsync(s.Id, ct);
        var returns = await gmd.SaleReturns.AsNoTracking().Include(r => r.Lines)
            .Where(r => r.SaleId == s.Id && r.TenantId == actor.TenantId)
            .OrderBy(r => r.PostedAtUtc).ToListAsync(ct);
        var reprints = await gmd.PrintJobs.AsNoTracking()
            .CountAsync(j => j.DocumentType == "sale" && j.DocumentId == s.Id && j.CopyNumber > 0, ct);

        var dto = ToDto(s, counter.Code);

        // Ledger-awareness: a credit sale shows what the khata actually carries
        // (a part-paid one: this bill's open value and its settlements).
        var now = s.OnAccountAmount > decimal.Zero && s.CustomerId is not null && s.Status == DocumentStatus.Posted
            ? (await PriveLio.Application.Parties.OpenItems.ChargesAsync(gmd, actor.TenantId, PartyType.Customer, s.CustomerId.Value, ct))
                .FirstOrDefault(c => c.Charge.Kind == ChargeKind.SaleBill && c.Charge.DocumentId == s.Id)
            : null;

        dto = dto with
        {
            KhataDue = now?.Due,
            Settlements = now?.Settlements,
            BuyerPhone = actor.Can("parties.edit") ? s.BuyerPhone
                         : PriveLio.Contracts.V1.WalkInBuyer.MaskPhone(s.BuyerPhone),
            Void = dto.Void is null ? null : dto.Void with { Fbr = FiscalService.ReceiptOf(await gmm.ForVoidAsync(s.Id, ct)) },
            FiscalMode = fiscal is null ? null : FiscalService.ModeName(fiscal.Mode),
            FiscalReference = fiscal?.ProviderReference,
            Fbr = FiscalService.ReceiptOf(fiscal),
            ReprintCount = reprints,
            Returns = await ReturnService.SummariesAsync(gmd, returns, ct),
            Approval = await PriveLio.Application.Identity.ApprovalService.NoteAsync(gmd, "sale", s.Id, ct),
        };
        return dto;
    }
}
