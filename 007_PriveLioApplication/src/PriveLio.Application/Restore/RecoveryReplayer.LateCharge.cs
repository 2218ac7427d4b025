/*
 * Replays a recovered late-payment-charge event into the local database and posts its journal. The
 * charge id doubles as the dedupe key, so a charge that is already stored is skipped. The charge's
 * customer must already exist. The charge is built from the payload, with defaults for missing
 * fields, and added to the context. The posting debits 1100 against the customer and credits 4900,
 * both for the charge amount.
 */
using System.Text.Json;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Parties;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    // Charges are add-only: re-applying one is a no-op. The id IS the dedupe key.
    private async Task LateChargeAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        // The existence check below uses this id; when a row with it is found, the method returns
        // before anything is read, added or posted.
        var id = Payload.Id(p, "id");
        if (await _db.LatePaymentCharges.AnyAsync(x => x.Id == id, ct)) return;

        // The customer must already be on this PC; otherwise NotRecoveredException stops the
        // replay of this event with a message for the user.
        var customerId = Payload.Get<Guid>(p, "partyId");
        if (!await _db.Customers.AnyAsync(c => c.Id == customerId, ct))
            throw new NotRecoveredException("Its customer is not on this PC.");

        // The staff who posted the charge is resolved from the payload's staffId and staffName
        // keys.
        var actor = await ActorAsync(owner, e, p, ct, "staffId", "staffName");

        // Missing fields fall back: SourceType to "sale", Kind to "percent", PostedAtUtc to the
        // event's time and CommandId to the event's id. StaffName prefers the payload's name over
        // the resolved actor's.
        var charge = new LatePaymentCharge
        {
            Id = id,
            TenantId = owner.TenantId,
            BranchId = owner.BranchId,
            Number = Payload.Str(p, "number"),
            CustomerId = customerId,
            CustomerName = Payload.StrOrNull(p, "customerName") ?? string.Empty,
            SourceType = Payload.StrOrNull(p, "sourceType") ?? "sale",
            SourceId = Payload.Get<Guid>(p, "sourceId"),
            BillNumber = Payload.StrOrNull(p, "billNumber") ?? string.Empty,
            BillDate = Payload.Date(p, "billDate"),
            DueDate = Payload.Date(p, "dueDate"),
            OverdueDays = Payload.Int(p, "overdueDays", 0),
            OverdueAmount = Payload.Dec(p, "overdueAmount", 0),
            Kind = Payload.StrOrNull(p, "kind") ?? "percent",
            Rate = Payload.Dec(p, "rate", 0),
            Amount = Payload.Dec(p, "amount", 0),
            BusinessDate = Payload.Date(p, "businessDate"),
            PostedAtUtc = Payload.TimeOrNull(p, "postedAtUtc") ?? e.OccurredAtUtc,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = actor.StaffId,
            StaffName = Payload.StrOrNull(p, "staffName") ?? actor.StaffName
        };

        _db.LatePaymentCharges.Add(charge);

        // Both legs carry charge.Amount, so the draft balances for any amount. Only the debit is
        // tagged with the customer.
        var posting = new JournalDraft()
            .Debit("1100", charge.Amount, PartyType.Customer, charge.CustomerId)
            .Credit("4900", charge.Amount);
        // The "late_payment_charge" source type and the charge id tie the entry to the charge. The
        // description picks the singular for exactly one day: 1 gives "(1 day overdue)" and 5
        // gives "(5 days overdue)".
        await _journal.PostAsync(actor, charge.BusinessDate, "late_payment_charge", charge.Id,
            charge.Number,
            $"Late payment charge on {charge.BillNumber} "
            + $"({charge.OverdueDays} {(charge.OverdueDays == 1 ? "day" : "days")} overdue)",
            posting, ct);
    }
}
