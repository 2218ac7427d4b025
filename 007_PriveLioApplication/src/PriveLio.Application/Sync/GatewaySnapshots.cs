using System.Text.Json;
using PriveLio.Application.Payments;
using PriveLio.Application.Posting;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>The store's web-gateway numbers sent to the cloud: the unsettled money per provider,
/// the gateway clearing balance from the ledger, how many settlements differ, and how many
/// gateway notices wait for someone. Checked at most once a minute, and only queued to the
/// outbox when the numbers differ from the last snapshot sent.</summary>
public sealed class GatewaySnapshots
{
    public const string EventType = "store.gateway_snapshot";
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);

    private readonly IStoreDb db; private readonly Outbox outbox; private readonly IClock clock;
    private readonly UnitOfWork uow; private readonly CloudSnapshotMemory memory; private readonly GatewaySettlementService settlements;
    private readonly ILedgerQueries ledger;

    public GatewaySnapshots(IStoreDb db, Outbox outbox, IClock clock, UnitOfWork uow, CloudSnapshotMemory memory,
        GatewaySettlementService settlements, ILedgerQueries ledger)
    { this.db = db; this.outbox = outbox; this.clock = clock; this.uow = uow; this.memory = memory; this.settlements = settlements; this.ledger = ledger; }

    public async Task<bool> PublishIfChangedAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is null || !s.IsPaired) return false;
        var now = clock.UtcNow;
        // A snapshot already sent and not yet due again: nothing to look at this time.
        var last = await memory.LastAsync(db, s.BranchId, EventType, ct);
        if (!memory.Due(EventType, now, CheckEvery) && last is not null) return false;
        if (last is null && !await db.PaymentIntents.AsNoTracking().AnyAsync(i => i.TenantId == s.TenantId && i.PaidAtUtc != null, ct)) return false;
        var (payload, identity, content) = await BuildAsync(s, ct);
        if (last is not null && last.Content == content) return false;
        await uow.WriteAsync(async () =>
        {
            await outbox.AddAsync(CloudChangeService.CloudActor(s, null), EventType, "gateway_snapshot", s.BranchId, payload, ct);
            return true;
        }, ct);
        memory.Remember(EventType, new CloudSnapshotMemory.Sent(identity, content, now));
        return true;
    }

    private async Task<(object Payload, string Identity, string Content)> BuildAsync(Domain.Store.StoreSettings s, CancellationToken ct)
    {
        var today = clock.BusinessDate(clock.UtcNow);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        var (providers, withDifferences) = await settlements.TotalsAsync(s.TenantId, ct);
        var totals = await ledger.AccountTotalsAsync(s.TenantId, today, ct);
        var clearing = totals.Where(x => x.Code == "1040").Sum(x => x.Debit - x.Credit);
        var attention = await db.GatewayNotices.AsNoTracking().CountAsync(n => n.TenantId == s.TenantId && (n.Status == "unknown_intent" || n.Status == "conflict"), ct);
        var rows = providers.Select(p => new
        {
            p.Provider, p.ProviderName, p.IsTest, p.UnsettledCount, p.UnsettledAmount, p.RefundsPending,
            p.ToArrive, p.OldestPaidOn, p.OldestDays,
        }).ToList();
        // Identity: each provider with its unsettled count, and no timestamp. Content: everything
        // the snapshot carries.
        var identity = RequestHash.OfText(JsonSerializer.Serialize(rows.Select(r => new { r.Provider, r.UnsettledCount }), ApiJson.Options));
        var content = RequestHash.OfText(JsonSerializer.Serialize(new { BusinessDate = today, Providers = rows, Clearing = clearing, WithDifferences = withDifferences, Attention = attention }, ApiJson.Options));
        return (new
        {
            branchId = s.BranchId, branchCode = branch.Code, businessDate = today,
            providers = rows, clearing, withDifferences, attention, identityHash = identity, contentHash = content,
        }, identity, content);
    }
}
