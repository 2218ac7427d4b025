/*
 * Records payment gateway notices and applies them to this store's payment intents. ReceiveAsync
 * answers a replayed notice from its stored row. Otherwise it finds the intent outside any
 * transaction and holds the gate for that intent's id. In one write it then checks again for the
 * notice, reloads the intent tracked, lets Apply change it, and stores the notice row with its
 * verdict and an audit entry. KeepUnappliedAsync stores a notice as "conflict" without touching
 * any intent, and stored verdicts are later read by UnreportedAsync and stamped by
 * MarkReportedAsync.
 */
using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;

namespace PriveLio.Application.Payments;

/// <summary>Applies gateway event notices relayed from PriveLio Cloud to the
/// matching payment intent. Each notice is stored once; a replay returns the
/// stored verdict. A notice is applied under the payment intent's lock.</summary>
public sealed class GatewayNoticeService
{
    /// <summary>
    /// Shown as the refunder's name on intents refunded by a notice, and passed as the last
    /// argument of every audit entry written here.
    /// </summary>
    public const string RelayName = "PriveLio Cloud relay";

    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;
    private readonly IClock clock;
    private readonly GatewayCallGate gate;

    public GatewayNoticeService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock, GatewayCallGate gate)
    {
        this.db = db;
        this.uow = uow;
        this.audit = audit;
        this.clock = clock;
        this.gate = gate;
    }

    /// <summary>Applies one notice and returns its verdict. A notice already
    /// stored is answered from its stored verdict.</summary>
    public async Task<GatewayEventResultDto> ReceiveAsync(Guid tenantId, GatewayEventDto e, CancellationToken ct)
    {
        // A quick check without the lock or a transaction, so a replay costs one read and takes no
        // lock.
        var prior = await db.GatewayNotices.AsNoTracking().SingleOrDefaultAsync(n => n.Id == e.EventId, ct);
        if (prior is not null) return new GatewayEventResultDto(prior.Id, prior.Status, prior.Detail);

        // Intent lookup happens before the gate is entered, because the gate is keyed by the found
        // intent's id.
        var intent = await FindAsync(tenantId, e, ct);
        // When no intent matches, no gate is entered, so notices for unknown intents are not
        // serialised here; held stays null and the finally block skips it.
        var held = intent is null ? null : await gate.EnterAsync(intent.Id, ct);
        try
        {
            // The gate stays held until the whole write, including its commit inside WriteAsync,
            // has returned.
            return await uow.WriteAsync(async () =>
            {
                // Re-check inside the transaction: the same notice may have
                // been stored while this one waited for the lock.
                var exists = await db.GatewayNotices.AsNoTracking().SingleOrDefaultAsync(n => n.Id == e.EventId, ct);
                if (exists is not null) return new GatewayEventResultDto(exists.Id, exists.Status, exists.Detail);

                var now = clock.UtcNow;
                // The intent is read again here, tracked and under the lock, so Apply works on
                // current values rather than the untracked copy FindAsync returned before the
                // lock.
                var current = intent is null ? null : await db.PaymentIntents.SingleAsync(i => i.Id == intent.Id, ct);
                string status, detail;
                if (current is not null)
                {
                    (status, detail) = Apply(current, e, now);
                }
                else
                {
                    // A notice with no matching intent is still stored, so its replays are
                    // answered by the first check.
                    status = "unknown_intent";
                    detail = "No payment on this store PC matches this notice. It is kept here and on PriveLio Cloud.";
                }

                // Text fields go through Short so they fit their limits; Provider, ProviderEventId
                // and Type fall back to an empty string when blank.
                db.GatewayNotices.Add(new GatewayNotice
                {
                    Id = e.EventId, TenantId = tenantId, Sequence = e.Sequence,
                    Provider = Short(e.Provider, 40) ?? string.Empty, ProviderEventId = Short(e.ProviderEventId, 100) ?? string.Empty,
                    Type = Short(e.Type, 40) ?? string.Empty,
                    MerchantReference = Short(e.MerchantReference, 100),
                    ProviderIntentId = Short(e.ProviderIntentId, 100),
                    TransactionReference = Short(e.TransactionReference, 100),
                    Amount = e.Amount is { } a && Money.Round(a) == a ? a : null,
                    RefundReference = Short(e.RefundReference, 100),
                    FailureCode = Short(e.FailureCode, 100),
                    OccurredAtUtc = e.OccurredAtUtc, ReceivedAtUtc = e.ReceivedAtUtc,
                    FetchedAtUtc = now, Status = status, Detail = Short(detail, 400),
                    PaymentIntentId = current?.Id,
                });
                // The audit entry is keyed to the intent when one matched, otherwise to the
                // notice's own EventId.
                audit.Record(null, tenantId, "payment_intent.notice", "payment_intent", current?.Id ?? e.EventId,
                    null, new { e.EventId, e.Provider, e.ProviderEventId, e.Type, e.Amount, e.TransactionReference, status, detail },
                    RelayName);
                return new GatewayEventResultDto(e.EventId, status, detail);
            }, ct);
        }
        finally
        {
            // Releases the gate whether the write succeeded or threw.
            held?.Dispose();
        }
    }

    /// <summary>Stores a notice this till could not apply, marked "conflict".
    /// False only when nothing could be stored; a notice already stored counts
    /// as kept.</summary>
    public async Task<bool> KeepUnappliedAsync(Guid tenantId, GatewayEventDto e, string reason, CancellationToken ct)
    {
        // Only the three listed exception types become false; any other exception reaches the
        // caller.
        try
        {
            return await uow.WriteAsync(async () =>
            {
                // A notice stored earlier, applied or not, is left as it is and reported as kept.
                if (await db.GatewayNotices.AsNoTracking().AnyAsync(n => n.Id == e.EventId, ct)) return true;
                // Unlike ReceiveAsync, no intent is linked and Amount, ProviderIntentId and
                // OccurredAtUtc are left unset.
                db.GatewayNotices.Add(new GatewayNotice
                {
                    Id = e.EventId, TenantId = tenantId, Sequence = e.Sequence, Provider = Short(e.Provider, 40) ?? string.Empty, ProviderEventId = Short(e.ProviderEventId, 100) ?? string.Empty,
                    Type = Short(e.Type, 40) ?? string.Empty, MerchantReference = Short(e.MerchantReference, 100),
                    TransactionReference = Short(e.TransactionReference, 100), ReceivedAtUtc = e.ReceivedAtUtc,
                    FetchedAtUtc = clock.UtcNow, Status = "conflict", Detail = Short("Could not be applied: " + reason, 400),
                });
                return true;
            }, ct);
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException or DomainException) { return false; }
    }

    /// <summary>
    /// Matches in order of strength, all within the tenant and the notice's exact Provider: the
    /// merchant reference read as the intent's own Guid, then the gateway's intent id, then the
    /// transaction reference; the first hit wins.
    /// </summary>
    private async Task<PaymentIntent?> FindAsync(Guid tenantId, GatewayEventDto e, CancellationToken ct)
    {
        var q = db.PaymentIntents.AsNoTracking().Where(i => i.TenantId == tenantId && i.Provider == e.Provider);
        // A merchant reference that is not a Guid skips this step rather than failing.
        if (Guid.TryParse(e.MerchantReference, out var id) && await q.SingleOrDefaultAsync(i => i.Id == id, ct) is { } byId) return byId;
        if (!string.IsNullOrWhiteSpace(e.ProviderIntentId) &&
            await q.FirstOrDefaultAsync(i => i.ProviderIntentId == e.ProviderIntentId, ct) is { } byProviderId) return byProviderId;
        // With no usable reference at all, the notice matches nothing and is stored as
        // "unknown_intent".
        return string.IsNullOrWhiteSpace(e.TransactionReference) ? null
            : await q.FirstOrDefaultAsync(i => i.ProviderReference == e.TransactionReference, ct);
    }

    /// <summary>A paid notice marks the intent paid, a failed one marks an open
    /// intent failed, a refunded one records the gateway's refund.</summary>
    private static (string Status, string Detail) Apply(PaymentIntent i, GatewayEventDto e, DateTime now)
    {
        // Each verdict is a status of "applied", "duplicate", "conflict" or "ignored" plus a
        // detail message for staff.
        var provider = GatewayProviders.ShortName(i.Provider);
        switch (e.Type)
        {
            case "payment.paid":
            {
                // A paid notice with no amount also lands here, since null never equals the
                // intent's amount.
                if (e.Amount != i.Amount)
                    return ("conflict", $"The notice says Rs {Money.Format(e.Amount.GetValueOrDefault())} was paid; the payment was for Rs {Money.Format(i.Amount)}. "
                        + $"Not applied: check {provider}'s merchant portal.");
                if (string.IsNullOrWhiteSpace(e.TransactionReference))
                    return ("conflict", "The paid notice has no transaction reference. Not applied.");
                // Paid again with the same reference, compared case-insensitively, is a harmless
                // duplicate; a different reference is a conflict and nothing changes.
                if (i.Status is PaymentIntentStatus.Paid or PaymentIntentStatus.Refunded)
                {
                    if (!string.Equals(i.ProviderReference, e.TransactionReference, StringComparison.OrdinalIgnoreCase))
                        return ("conflict", $"Already paid here with reference {i.ProviderReference}; the notice says {e.TransactionReference}. Check {provider}'s merchant portal.");
                    return ("duplicate", "Already paid here with the same reference.");
                }
                // ended is taken before Status changes, so a late paid notice for an intent that
                // had already closed is still marked paid, with a message saying so.
                var ended = !i.IsOpen;
                i.Status = PaymentIntentStatus.Paid;
                i.ProviderReference = e.TransactionReference.Trim();
                // Keeps an existing paid time and sets it only when none was recorded.
                i.PaidAtUtc ??= now;
                i.FailureCode = null;
                i.Message = ended
                    ? "Paid after it ended: " + provider + "'s notice through PriveLio Cloud says the customer's payment went through."
                    : "Paid: " + provider + "'s notice came through PriveLio Cloud.";
                Touch(i, now);
                return ("applied", ended ? "Marked paid (it had ended at the till); listed for a manager if no bill uses it." : "Marked paid.");
            }
            case "payment.failed":
            {
                // A failed notice never overrides a paid or refunded intent; for an intent that
                // ended any other way it is ignored.
                if (!i.IsOpen)
                    return i.Status is PaymentIntentStatus.Paid or PaymentIntentStatus.Refunded
                        ? ("conflict", "The notice says it failed, but it is paid here. Kept as paid: check " + provider + "'s merchant portal.")
                        : ("ignored", "It had already ended here.");
                i.Status = PaymentIntentStatus.Failed;
                // A blank failure code is recorded as "declined".
                i.FailureCode = string.IsNullOrWhiteSpace(e.FailureCode) ? "declined" : e.FailureCode.Trim();
                i.Message = provider + "'s notice through PriveLio Cloud says it failed (" + i.FailureCode + "). No money moved.";
                Touch(i, now);
                return ("applied", "Marked failed.");
            }
            case "payment.refunded":
            {
                // Zero, negative or missing amounts are rejected before anything changes.
                if (e.Amount is not { } refund || refund <= 0m)
                    return ("conflict", "The refund notice has no amount. Not applied.");
                if (i.Status is not (PaymentIntentStatus.Paid or PaymentIntentStatus.Refunded))
                    return ("conflict", "The notice says Rs " + Money.Format(refund) + " was refunded, but the payment was never paid here.");
                // The gateway's running refund total is capped at the intent amount: with amount
                // 1000 and 600 already refunded, a further 600 gives min(1000, 1200) = 1000.
                i.ProviderRefundedAmount = Math.Min(i.Amount, i.ProviderRefundedAmount + refund);
                // A blank refund reference keeps the one already stored.
                i.ProviderRefundReference = Short(e.RefundReference?.Trim(), 100) ?? i.ProviderRefundReference;
                string detail;
                // Only a paid intent with no sale, refunded in full at the gateway, is closed as
                // refunded here; nothing is posted because no bill carries it.
                if (i.SaleId is null && i.Status == PaymentIntentStatus.Paid && i.ProviderRefundedAmount >= i.Amount)
                {
                    i.Status = PaymentIntentStatus.Refunded;
                    i.RefundedAmount = i.Amount;
                    // Cut to 80 characters for this field; "gateway notice" when the gateway gave
                    // no reference.
                    i.RefundReference = Short(i.ProviderRefundReference, 80) ?? "gateway notice";
                    i.RefundNote = "Refunded at " + provider + " (its notice through PriveLio Cloud)";
                    i.RefundedByStaffId = null;
                    i.RefundedByName = RelayName;
                    i.RefundedAtUtc = now;
                    detail = "Refunded in full at the gateway; it was on no bill, so it is marked refunded (nothing posted).";
                }
                else if (i.ProviderRefundedAmount > i.RefundedAmount && i.SaleId is not null)
                {
                    // With a sale linked, the refund is recorded on the intent's gateway fields
                    // only; staff are asked to record the bill's return or void so both totals
                    // agree.
                    detail = $"The gateway refunded Rs {Money.Format(i.ProviderRefundedAmount)}; PriveLio has recorded Rs {Money.Format(i.RefundedAmount)}: record the return or void of its bill.";
                }
                else
                {
                    detail = "The gateway's refund of Rs " + Money.Format(refund) + " is noted.";
                }
                Touch(i, now);
                return ("applied", detail);
            }
            default:
                // Unknown types still get a stored verdict, so their replays are answered without
                // reaching Apply again.
                return ("ignored", "PriveLio does not know the notice type " + e.Type + ".");
        }
    }

    /// <summary>
    /// Called only when Apply changed the intent; Version is bumped so the change shows on the
    /// intent's version.
    /// </summary>
    private static void Touch(PaymentIntent i, DateTime now)
    {
        i.LastNoticeAtUtc = now;
        i.UpdatedAtUtc = now;
        i.Version++;
    }

    /// <summary>The verdicts of notices not yet reported, oldest first.</summary>
    public async Task<IReadOnlyList<GatewayEventResultDto>> UnreportedAsync(CancellationToken ct) =>
        await db.GatewayNotices.AsNoTracking()
            .Where(n => n.ReportedAtUtc == null)
            .OrderBy(n => n.Sequence)
            .Take(500)
            .Select(n => new GatewayEventResultDto(n.Id, n.Status, n.Detail))
            .ToListAsync(ct);

    /// <summary>
    /// Ids that match no stored notice are skipped; every notice found gets the same timestamp.
    /// </summary>
    public async Task MarkReportedAsync(IReadOnlyList<Guid> ids, DateTime at, CancellationToken ct)
    {
        await uow.WriteAsync(async () =>
        {
            foreach (var notice in await db.GatewayNotices.Where(n => ids.Contains(n.Id)).ToListAsync(ct))
                notice.ReportedAtUtc = at;
            return true;
        }, ct);
    }

    /// <summary>
    /// Unlike UnreportedAsync, this is limited to the actor's tenant and ordered newest first.
    /// </summary>
    public async Task<IReadOnlyList<GatewayNoticeDto>> ListAsync(Actor actor, string status, int take, CancellationToken ct)
    {
        // The actor needs at least one of the three permissions.
        actor.RequireAny(new[] { "gateway.reconcile", "accounting.view", "sale.return" });
        var q = db.GatewayNotices.AsNoTracking().Where(n => n.TenantId == actor.TenantId);
        // A blank status lists notices of every status; otherwise the status must match exactly.
        if (!string.IsNullOrWhiteSpace(status)) q = q.Where(n => n.Status == status);
        // take is clamped to 1..500, so 0 returns one notice and 1000 returns 500.
        return (await q.OrderByDescending(n => n.Sequence).Take(Math.Clamp(take, 1, 500)).ToListAsync(ct))
            .Select(ToDto).ToList();
    }

    public static GatewayNoticeDto ToDto(GatewayNotice n) =>
        new(n.Id, n.Sequence, n.Provider, GatewayProviders.Name(n.Provider), n.Type, n.MerchantReference, n.TransactionReference,
            n.Amount, n.RefundReference, n.Status, n.Detail, n.PaymentIntentId, n.OccurredAtUtc, n.ReceivedAtUtc, n.FetchedAtUtc);

    /// <summary>
    /// Blank or whitespace-only text becomes null; longer text is cut to max characters without
    /// trimming, so 150 characters with max 100 keeps the first 100.
    /// </summary>
    private static string? Short(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        return s.Length > max ? s.Substring(0, max) : s;
    }
}
