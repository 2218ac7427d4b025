using System.Text.Json;
using PriveLio.Contracts;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>Queues a cloud-bound event. The event is written in the same transaction as the fact it
/// describes, so the ledger and the outbox commit together — the local half of an idempotent handoff.</summary>
public sealed class Outbox(IStoreDb db, IClock clock, UnitOfWork uow,
                                      Sync.SyncSignal signal, Scales.BillingScaleSignal scales)
{
    public async Task AddAsync(Actor actor, string eventType, string aggregateType, Guid aggregateId, object payload, CancellationToken ct,
                               int aggregateVersion = 1)
    {
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);

        // Next sequence: one past the highest sequence, saved or still tracked.
        var persistedHead = await db.OutboxEvents
            .Where(e => e.BranchId == settings.BranchId)
            .MaxAsync(e => (long?)e.Sequence, ct) ?? 0;
        // The persisted head restarts at 0 with a fresh database, while events from an older database may
        // already carry higher sequences; the durable floor keeps new sequences above them. The tracked walk
        // covers a batch even before anything has been saved.
        var trackedHead = db.OutboxEvents.Local.Where(e => e.BranchId == settings.BranchId).Select(e => e.Sequence).DefaultIfEmpty(0L).Max();
        var sequence = Math.Max(Math.Max(persistedHead, trackedHead), settings.OutboxSequenceFloor) + 1;

        // The payload is produced in C#, so embedded data is snake-cased by the same options that read it back.
        var payloadJson = JsonSerializer.Serialize(payload, payload.GetType(), ApiJson.Options);
        db.OutboxEvents.Add(new OutboxEvent
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = settings.BranchId,
            DeviceId = settings.StoreHostDeviceId, Sequence = sequence,
            EventType = eventType, SchemaVersion = 1,
            AggregateType = aggregateType, AggregateId = aggregateId, AggregateVersion = aggregateVersion,
            AuthorityEpoch = settings.AuthorityEpoch,
            CorrelationId = actor.CorrelationId,
            PayloadJson = payloadJson, PayloadHash = RequestHash.OfText(payloadJson),
            OccurredAtUtc = clock.UtcNow
        });

        uow.AfterCommit(signal.OutboxChanged);
        if (eventType.StartsWith("product.", StringComparison.Ordinal)) uow.AfterCommit(scales.Changed);
    }
}
