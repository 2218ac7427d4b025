using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

/// <summary>
/// Puts back the records that were finished after the restored copy was taken, by
/// replaying what the branch sent to the cloud. What cannot be put back by itself
/// waits as a listed record for a person.
/// </summary>
public sealed class RecoveryService
{
    IStoreDb db;
    UnitOfWork uow;
    Audit audit;
    IClock clock;
    ICloudClient cloud;
    ISecretProtector secrets;
    RecoveryReplayer replayer;
    RestoreFinishService finish;

    public RecoveryService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock,
        ICloudClient cloud, ISecretProtector secrets, RecoveryReplayer replayer,
        RestoreFinishService finish)
    {
        this.db = db; this.uow = uow; this.audit = audit; this.clock = clock;
        this.cloud = cloud; this.secrets = secrets; this.replayer = replayer; this.finish = finish;
    }

    /// <summary>A page is never bigger than this.</summary>
    public const int MaxPage = 500;

    /// <summary>
    /// Marks a recovered record that a person has now dealt with. A record that is
    /// already marked keeps its first mark.
    /// </summary>
    public async Task<RestoreFinishDto> MarkHandledAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("backup.restore");
        await uow.WriteAsync(async () =>
        {
            var item = await db.RecoveryItems.SingleOrDefaultAsync(i => i.Id == id, ct)
                       ?? throw new NotFoundException("Recovered record", id);
            if (!item.HandledAtUtc.HasValue)
            {
                item.HandledAtUtc = clock.UtcNow;
                item.HandledBy = actor.StaffName;
                audit.Record(actor, actor.TenantId, "restore.recover_item_handled", "recovery_item", item.Id,
                    null, new { item.Sequence, item.EventType, item.Number });
            }
            return true;
        }, ct);
        return await finish.StatusAsync(actor, ct);
    }

    /// <summary>
    /// Replays, oldest first, what the branch sent to PriveLio Cloud after the restored copy was taken, one page of
    /// at most <see cref="RecoverFromCloudRequest.MaxEvents"/> records a call. Each record is put back on its own,
    /// or listed for a person when it cannot be.
    /// </summary>
    public async Task<RestoreFinishDto> RecoverAsync(Actor actor, RecoverFromCloudRequest r, CancellationToken ct)
    {
        actor.Require("backup.restore");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        if (!s.IsPaired)
            throw new ConflictException("restore.not_paired",
                "This PC is not paired with PriveLio Cloud, so there is nothing to recover from: pair it first (Sync & FBR).");
        if (!s.RestoreFinishPending)
            throw new ConflictException("restore.not_pending", "No restore is waiting to be finished: there is nothing to recover.");
        var after = Math.Max(s.RecoveredThroughSequence, s.RestoredOutboxMax ?? 0);   // the backup holds the rest
        await MarkAsync(actor, "running", null, ct);
        try
        {
            var page = await cloud.HistoryAsync(new Uri(s.CloudUrl!), secrets.Unprotect(s.DeviceTokenProtected),
                after, Math.Clamp(r.MaxEvents, 1, MaxPage), s.AuthorityEpoch, ct);
            foreach (var e in page.Events.Where(e => e.Sequence > after).OrderBy(e => e.Sequence))
                await replayer.RecoverAsync(actor, e, ct);
            if (!page.More)
            {
                await MarkAsync(actor, "done", null, ct);
                await uow.WriteAsync(async () =>
                {
                    (await db.StoreSettings.SingleAsync(ct)).RecoveryFinishedAtUtc = clock.UtcNow;
                    return true;
                }, ct);
            }
        }
        catch (Exception ex) when (ex is CloudUnreachableException or CloudRefusedException or HttpRequestException)
        {
            await MarkAsync(actor, "failed", "PriveLio Cloud could not send the records (" + ex.Message + "). Try again.", ct);
        }
        return await finish.StatusAsync(actor, ct);
    }

    async Task MarkAsync(Actor actor, string state, string? note, CancellationToken ct)
    {
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            s.RecoveryState = state;
            s.RecoveryStartedAtUtc ??= clock.UtcNow;
            s.RecoveryBy = actor.StaffName;
            if (note is not null) s.RecoveryNote = note;
            return true;
        }, ct);
    }
}
