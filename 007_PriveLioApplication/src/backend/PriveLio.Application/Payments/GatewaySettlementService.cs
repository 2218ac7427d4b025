using PriveLio.Application.Operations;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Sales;
using PriveLio.Hardware.Csv;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Payments;

/// <summary>T3.17 — extrato da adquirente / reconciliação de gateway (gerenciais).</summary>
public sealed partial class GatewaySettlementService
{
    public async Task<GatewaySettlementListDto> ListAsync(Actor actor, string? provider, int pageSize, int page, bool withDifferences, CancellationToken ct)
    {
        actor.RequireAny("gateway.reconcile", "accounting.view");
        pageSize = Math.Clamp(pageSize, 1, 200);
        page = Math.Max(1, page);
        var q = _db.GatewaySettlements.AsNoTracking().Include(x => x.Lines).Where(s => s.TenantId == actor.TenantId);
        if (!string.IsNullOrWhiteSpace(provider)) q = q.Where(s => s.Provider == provider);
        if (withDifferences) q = q.Where(s => s.Difference != 0 || s.Lines.Any(l => l.Match != "auto"));
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(s => s.PostedAtUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return new GatewaySettlementListDto(await DtosAsync(actor.TenantId, rows, false, ct), total);
    }


    public async Task<IReadOnlyList<GatewaySettlementDto>> DtosAsync(Guid tenantId, IReadOnlyList<GatewaySettlement> rows, bool withLines, CancellationToken ct)
    {
        var ids = rows.Select(r => r.Id).ToList();
        var entries = await _db.JournalEntries.AsNoTracking()
            .Where(e => e.TenantId == tenantId && ids.Contains(e.SourceId)
                        && (e.SourceType == SourceType || e.SourceType == ReversalSourceType))
            .Select(e => new { e.SourceId, e.SourceType, e.Number })
            .ToListAsync(ct);

        var categories = await ExpenseCategoryService.NamesAsync(_db, tenantId, ct);
        return rows.Select(s => new GatewaySettlementDto(
            s.Id, s.Number, s.Provider, GatewayProviders.Name(s.Provider), GatewayProviders.IsTest(s.Provider),
            s.SettlementDate, s.Reference, s.MoneyAccountId, s.MoneyAccountName, s.MoneyAccountCode,
            s.Gross, s.Fee, s.FeeTax, s.Net, s.Clearing, s.Difference, s.DifferenceReason,
            s.FeeCategory, categories.GetValueOrDefault(s.FeeCategory, s.FeeCategory), s.Source, s.FileName, s.Notes,
            s.BusinessDate, s.PostedAtUtc, s.StaffName, s.Status, s.ReversedAtUtc,
            s.ReversedByName, s.ReversalReason,
            entries.FirstOrDefault(e => e.SourceId == s.Id && e.SourceType == SourceType)?.Number,
            entries.FirstOrDefault(e => e.SourceId == s.Id && e.SourceType == ReversalSourceType)?.Number,
            s.Lines.Count, s.Lines.Count(l => l.Match == "manual"), s.Lines.Count(l => l.Match == "none"),
            withLines ? s.Lines.OrderBy(l => l.LineNo).Select(l => new GatewaySettlementLineDto(
                l.LineNo, l.Kind, l.Reference, l.Amount, l.Fee, l.FeeTax, l.TransactionDate,
                l.PaymentIntentId, l.SaleNumber, l.Expected, l.Amount - l.Expected,
                l.Match, l.MatchReason, null)).ToList() : new List<GatewaySettlementLineDto>()))
            .ToList();
    }

    public async Task<IReadOnlyList<UnsettledPaymentDto>> UnsettledAsync(Actor actor, string? provider, string from, string to, CancellationToken ct)
    {
        actor.RequireAny("gateway.reconcile", "accounting.view");
        TryParse(from, DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-30)), out var f);
        TryParse(to, DateOnly.FromDateTime(DateTime.UtcNow), out var t);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        return await UnsettledCoreAsync(actor.TenantId, provider, f, t, today, ct);
    }

    private async Task<List<UnsettledPaymentDto>> UnsettledCoreAsync(Guid tenantId, string? provider, DateOnly f, DateOnly t, DateOnly today, CancellationToken ct)
    {
        var from = f.ToDateTime(TimeOnly.MinValue);
        var toEnd = t.ToDateTime(new TimeOnly(23, 59, 59));
        var q = _db.PaymentIntents.AsNoTracking()
            .Where(i => i.TenantId == tenantId && i.Status == "captured"
                        && i.CapturedAtUtc != null && i.CapturedAtUtc >= from && i.CapturedAtUtc <= toEnd);
        if (!string.IsNullOrWhiteSpace(provider)) q = q.Where(i => i.Provider == provider);

        var intents = await q.OrderByDescending(i => i.CapturedAtUtc).Take(500).ToListAsync(ct);
        var ids = intents.Select(i => i.Id).ToList();
        var settled = await (from l in _db.GatewaySettlementLines.AsNoTracking()
                             join s in _db.GatewaySettlements.AsNoTracking() on l.SettlementId equals s.Id
                             where s.TenantId == tenantId && s.Status == "posted" && ids.Contains(l.PaymentIntentId!.Value)
                             select l.PaymentIntentId!.Value).Distinct().ToListAsync(ct);
        var bySale = await _db.Sales.AsNoTracking()
            .Where(x => x.TenantId == tenantId && ids.Contains(x.PaymentIntentId!.Value))
            .Select(x => new { x.PaymentIntentId, x.Number }).ToDictionaryAsync(x => x.PaymentIntentId!.Value, x => x.Number, ct);
        return intents.Where(i => !settled.Contains(i.Id)).Select(i => new UnsettledPaymentDto(
            i.Id, bySale.GetValueOrDefault(i.Id), i.Provider, GatewayProviders.Name(i.Provider),
            i.ExternalReference, i.Total, DateOnly.FromDateTime(i.CapturedAtUtc!.Value),
            (today.ToDateTime(TimeOnly.MinValue) - i.CapturedAtUtc.Value).Days)).ToList();
    }
}
