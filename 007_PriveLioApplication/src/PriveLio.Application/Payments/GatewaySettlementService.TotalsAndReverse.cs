/*
 * Reports one provider's unsettled totals and backs out a posted settlement. GetTotalsAsync loads
 * paid and refunded intents and all settlements, then filters by provider in memory. It derives
 * outstanding amounts, refunds still to be settled and the age of the oldest unsettled day.
 * ReverseAsync runs inside one unit-of-work write and is idempotent by command id. It mirrors the
 * settlement's journal entry, releases what the settlement claimed on its intents, marks it
 * reversed and records an outbox event, an audit entry and the command, then rereads the result.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Application.Posting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Payments;

public sealed partial class GatewaySettlementService
{
    public async Task<GatewayProviderTotalsDto> GetTotalsAsync(Guid tenantId, string provider, CancellationToken ct)
    {
        // Today's business date is the base for the age of the oldest unsettled payment.
        var today = _clock.BusinessDate(_clock.UtcNow);
        var intents = (await _db.PaymentIntents.AsNoTracking()
                .Where(x => x.TenantId == tenantId
                            && (x.Status == PaymentIntentStatus.Paid || x.Status == PaymentIntentStatus.Refunded))
                .ToListAsync(ct))
            .Where(x => x.Provider == provider)
            .ToList();
        // Outstanding means the intent is not yet claimed by any settlement.
        var outstanding = intents.Where(x => x.SettlementId is null).ToList();
        // Refunds are summed over every loaded intent, settled or not, less what was already
        // settled; refunded 300 with 100 settled leaves 200.
        var refunds = intents.Sum(i => i.RefundedAmount - i.SettledRefundAmount);
        // DefaultIfEmpty yields the default DateOnly when nothing outstanding has a paid time, and
        // the two lines below turn that default into null.
        var oldest = outstanding.Where(i => i.PaidAtUtc.HasValue)
            .Select(i => _clock.BusinessDate(i.PaidAtUtc!.Value))
            .DefaultIfEmpty()
            .Min();
        DateOnly? oldestDay = oldest == default ? null : oldest;
        // The age counts in business days; an oldest day three days before today gives 3.
        int? age = oldest == default ? null : today.DayNumber - oldest.DayNumber;
        var settlements = (await _db.GatewaySettlements.AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .ToListAsync(ct))
            .Where(x => x.Provider == provider)
            .ToList();
        // The outstanding net is the outstanding amount less pending refunds. The fee includes its
        // tax, and the last value counts settlements with a non-zero difference.
        return new GatewayProviderTotalsDto(
            provider,
            GatewayProviders.Name(provider),
            GatewayProviders.IsTest(provider),
            outstanding.Count,
            outstanding.Sum(i => i.Amount),
            refunds,
            outstanding.Sum(i => i.Amount) - refunds,
            oldestDay,
            age,
            settlements.Count,
            settlements.Sum(s => s.Net),
            settlements.Sum(s => s.Fee + s.FeeTax),
            settlements.Count(s => s.Difference != 0));
    }

    /// <summary>
    /// Back out an imported statement. This posts the mirror journal, exactly as <c>ReverseShiftClose</c>
    /// does, so the original stays as a document. The statement itself is never deleted: the import + its
    /// reversal is the audit.
    /// </summary>
    public async Task<GatewaySettlementDto> ReverseAsync(
        Actor actor, Guid id, ReverseGatewaySettlementRequest r, CancellationToken ct)
    {
        var commandId = r.CommandId;
        var reason = r.Reason;
        // The hash binds the command id to this settlement and reason, so a replay with the same
        // id is checked against the same request.
        var hash = RequestHash.Of(new { id, reason });
        await _uow.WriteAsync(async () =>
        {
            // A command already recorded returns its stored result instead of reversing a second
            // time.
            if (await _guard.ExistingResultAsync(commandId, "gateway_settlement.reverse", hash, ct) is { } replayed) return replayed;

            var s = await _db.GatewaySettlements.Include(x => x.Lines)
                .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("GatewaySettlement", id);
            // Only a "posted" statement can be reversed, so a second attempt gets a conflict.
            if (s.Status != "posted")
                throw new ConflictException("gateway_settlement.reversed", $"{s.Number} was already reversed.");

            // The original is the entry that is not itself a reversal, so a later reversal entry
            // never gets picked up here.
            var original = await _db.JournalEntries.AsNoTracking()
                .Include(e => e.Lines)
                .SingleOrDefaultAsync(e => e.SourceType == SourceType && e.SourceId == s.Id
                                           && e.ReversalOfId == null, ct);
            // A statement entirely eaten by fees and tax has no entry to mirror.
            if (original is null && !(s.Net == 0m && s.Fee == 0m && s.FeeTax == 0m && s.Clearing == 0m && s.Difference == 0m))
                throw new DomainException("gateway_settlement.no_entry",
                    $"The journal entry of {s.Number} is missing, so it cannot be reversed.");

            // One timestamp serves the journal date, the intent updates, the reversal fields and
            // the outbox event.
            var nowUtc = _clock.UtcNow;
            JournalEntry? reversal = null;
            if (original is not null)
            {
                var draft = new JournalDraft();
                // Each line is swapped side for side in line order, keeping party and tender: a
                // 985 debit to an account becomes a 985 credit to that account.
                foreach (var l in original.Lines.OrderBy(l => l.LineNo))
                    draft.Debit(l.AccountCode, l.Credit, l.PartyType, l.PartyId, null, l.Tender)
                         .Credit(l.AccountCode, l.Debit, l.PartyType, l.PartyId, null, l.Tender);
                // The reversal is dated on today's business date, not the original's, and numbered
                // with an "-R" suffix.
                reversal = await _journal.PostAsync(actor, _clock.BusinessDate(nowUtc), ReversalSourceType,
                    s.Id, s.Number + "-R", $"Reversal of {s.Number}: {reason}", draft, ct);
                // Linking to the original keeps the lookup above, which wants a null ReversalOfId,
                // from treating this entry as an original.
                reversal.ReversalOfId = original.Id;
            }

            // Undo the application onto the intents: release what this statement claimed, and put back how
            // much each refund was already applied.
            var lines = s.Lines.Where(l => l.PaymentIntentId is not null && l.Match != "none").ToList();
            // The intents are loaded tracked and keyed by id, so the changes below are saved with
            // the write.
            var src = await TrackedAsync(lines.Select(l => l.PaymentIntentId!.Value), ct);
            foreach (var line in lines)
            {
                var intent = src[line.PaymentIntentId!.Value];
                // A payment claim is released only while the intent still points at this
                // statement, which leaves a claim held by another statement alone.
                if (line.Kind == "payment" && intent.SettlementId == s.Id)
                {
                    intent.SettlementId = null;
                    intent.SettledAtUtc = null;
                }
                else if (line.Kind == "refund")
                {
                    // The expected refund comes off the settled amount, floored at zero: 100
                    // settled less 150 expected gives 0.
                    intent.SettledRefundAmount =
                        Math.Max(0m, intent.SettledRefundAmount - line.Expected);
                }
                intent.UpdatedAtUtc = nowUtc;
                // Bumping the version marks each touched intent as changed.
                intent.Version++;
            }

            s.Status = "reversed";
            s.ReversedAtUtc = nowUtc;
            s.ReversedByName = actor.StaffName;
            s.ReversalReason = reason;
            await _outbox.AddAsync(actor, "gateway_settlement.reversed", SourceType, s.Id,
                new { s.Id, s.Number, Reason = reason, At = nowUtc, By = actor.StaffName, Reversal = reversal?.Number }, ct);
            _audit.Record(actor, actor.TenantId, "gateway_settlement.reverse", SourceType, s.Id,
                new { Status = "posted" }, new { Status = "reversed", s.Number, s.Net, Reversal = reversal?.Number }, reason);
            // Recording the command lets a retry with the same id replay this result.
            _guard.Record(actor, commandId, "gateway_settlement.reverse", hash, SourceType, s.Id);
            return s.Id;
        }, ct);
        // The DTO is read after the write commits, so it shows the reversed state.
        return await GetAsync(actor, id, ct);
    }
}
