/*
 * Lists captured payments from a date range that no posted settlement line covers, newest first.
 * Each result carries its sale number and its age in days.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Payments;

// Moved out of backend/.../GatewaySettlementService.cs: the same job as ListUnsettledAsync, written
// against another PaymentIntent schema (Status "captured", CapturedAtUtc, Total, ExternalReference).
public sealed partial class GatewaySettlementService
{
    /// <summary>
    /// Needs either reconcile or accounting-view permission.
    /// </summary>
    public async Task<IReadOnlyList<UnsettledPaymentDto>> UnsettledAsync(Actor actor, string? provider, string from, string to, CancellationToken ct)
    {
        actor.RequireAny("gateway.reconcile", "accounting.view");
        // TryParse is handed UTC-based defaults: 30 days before today for the start, and today for
        // the end.
        TryParse(from, DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-30)), out var f);
        TryParse(to, DateOnly.FromDateTime(DateTime.UtcNow), out var t);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        return await UnsettledCoreAsync(actor.TenantId, provider, f, t, today, ct);
    }

    private async Task<List<UnsettledPaymentDto>> UnsettledCoreAsync(Guid tenantId, string? provider, DateOnly f, DateOnly t, DateOnly today, CancellationToken ct)
    {
        // The range is inclusive, from the start of the first day to 23:59:59 on the last.
        var from = f.ToDateTime(TimeOnly.MinValue);
        var toEnd = t.ToDateTime(new TimeOnly(23, 59, 59));
        var q = _db.PaymentIntents.AsNoTracking()
            .Where(i => i.TenantId == tenantId && i.Status == "captured"
                        && i.CapturedAtUtc != null && i.CapturedAtUtc >= from && i.CapturedAtUtc <= toEnd);
        if (!string.IsNullOrWhiteSpace(provider)) q = q.Where(i => i.Provider == provider);

        // The 500 cap applies before settled intents are removed, so fewer than 500 may come back.
        var intents = await q.OrderByDescending(i => i.CapturedAtUtc).Take(500).ToListAsync(ct);
        var ids = intents.Select(i => i.Id).ToList();
        // A line on a posted settlement marks its intent settled; lines on reversed settlements do
        // not.
        var settled = await (from l in _db.GatewaySettlementLines.AsNoTracking()
                             join s in _db.GatewaySettlements.AsNoTracking() on l.SettlementId equals s.Id
                             where s.TenantId == tenantId && s.Status == "posted" && ids.Contains(l.PaymentIntentId!.Value)
                             select l.PaymentIntentId!.Value).Distinct().ToListAsync(ct);
        var bySale = await _db.Sales.AsNoTracking()
            .Where(x => x.TenantId == tenantId && ids.Contains(x.PaymentIntentId!.Value))
            .Select(x => new { x.PaymentIntentId, x.Number }).ToDictionaryAsync(x => x.PaymentIntentId!.Value, x => x.Number, ct);
        // The age counts whole days from capture to the start of today: a capture yesterday at
        // 15:00 is nine hours old, so its age is 0.
        return intents.Where(i => !settled.Contains(i.Id)).Select(i => new UnsettledPaymentDto(
            i.Id, bySale.GetValueOrDefault(i.Id), i.Provider, GatewayProviders.Name(i.Provider),
            i.ExternalReference, i.Total, DateOnly.FromDateTime(i.CapturedAtUtc!.Value),
            (today.ToDateTime(TimeOnly.MinValue) - i.CapturedAtUtc.Value).Days)).ToList();
    }
}
