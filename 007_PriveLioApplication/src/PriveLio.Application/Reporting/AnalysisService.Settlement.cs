using PriveLio.Contracts.V1;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

// Moved out of Mivovel/.../AnalysisService.cs: a tender report over another schema (Charges, Payments with
// Direction/RefundTender); SalesByTenderAsync does this job over IStoreDb.
public sealed partial class AnalysisService
{
    /// <summary>Settlement-by-tender over a window: payment count, gross, refunds and
    /// net per tender. Latest-pay-per-charge — a reclassified charge must not count
    /// twice.</summary>
    public async Task<List<TenderPeriodRowDto>> SettlementByTenderAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("reports.view");

        var paid = await (
            from l in db.PaymentAllocations.AsNoTracking()
            join c in db.Charges.AsNoTracking() on l.ChargeId equals c.Id
            join p in db.Payments.AsNoTracking() on l.PaymentId equals p.Id
            where c.TenantId == actor.TenantId
               && l.Date >= @from && l.Date <= to
               && l.Amount > 0                // refunds are counted below; credit-memos never settle customers
               && l.PaymentId == (from x in db.PaymentAllocations.AsNoTracking()
                                  where x.ChargeId == l.ChargeId
                                     && x.PartyType == l.PartyType
                                  orderby x.Date descending
                                  select x.PaymentId).First()
            select new { l.PaymentId, p.Tender, l.Amount })
            .ToListAsync(ct);

        var refunds = await (
            from l in db.PaymentAllocations.AsNoTracking()
            join p in db.Payments.AsNoTracking() on l.PaymentId equals p.Id
            where p.TenantId == actor.TenantId
               && l.Date >= @from && l.Date <= to && l.Amount < 0
               && p.Direction == PaymentDirection.In
            select new { p.RefundTender, l.Amount })
            .ToListAsync(ct);

        return Enum.GetValues<Tender>()
            .Select(t =>
            {
                var gross = paid.Where(p => p.Tender == t).Sum(p => p.Amount);
                var refund = refunds.Where(r => r.RefundTender == t).Sum(r => r.Amount);
                return new TenderPeriodRowDto(
                    t,
                    paid.Where(p => p.Tender == t).Select(p => p.PaymentId).Distinct().Count(),
                    gross,
                    refund,
                    gross + refund);
            })
            .ToList();
    }
}
