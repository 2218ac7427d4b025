/*
 * Replays a standalone customer or supplier payment, such as a settlement, advance or advance
 * refund. The handler skips ids it already has and resolves the party's name, failing if the party
 * is missing. It finds the cash drawer for cash payments and the posting account for the tender.
 * It then picks the journal lines from the purpose and direction, adds the payment and its
 * allocations, and posts under a module taken from the event type.
 */
using System.Text.Json;

using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;

using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    #region Methods

    /// <summary>A customer or supplier payment that went up on its own (a balance settlement).</summary>
    private async Task PartyPaymentAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // A payment already stored is not replayed again.
        if (await _db.PartyPayments.AnyAsync(x => x.Id == id, ct))
            return;

        var staff = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        var party = Payload.Get<PartyType>(p, "partyType");
        // A missing purpose is treated as a settlement.
        var purpose = Payload.Opt<PaymentPurpose?>(p, "purpose") ?? PaymentPurpose.Settlement;
        var partyId = Payload.Get<Guid>(p, "partyId");
        // A customer payment is money coming in; any other party type is treated as a supplier.
        var toMe = party == PartyType.Customer;

        string? partyName = toMe
            ? await _db.Customers.AsNoTracking()
                .Where(c => c.Id == partyId).Select(c => c.Name).SingleOrDefaultAsync(ct)
            : await _db.Suppliers.AsNoTracking()
                .Where(c => c.Id == partyId).Select(c => c.Name).SingleOrDefaultAsync(ct);
        if (partyName is null)
            throw new NotRecoveredException($"Its {(toMe ? "customer" : "supplier")} is not on this PC.");

        var tender = Payload.Get<Tender>(p, "tender");
        var amount = Payload.Dec(p, "amount");
        var counterId = Payload.GuidOrNull(p, "counterId");
        // Only cash is tied to a drawer shift, resolved from the payload's shiftId and the
        // counter.
        var shiftId = tender == Tender.Cash
            ? await DrawerAsync(p, counterId, ct, "shiftId")
            : (Guid?)null;
        var moneyAccountId = Payload.GuidOrNull(p, "moneyAccountId");
        var account = await AccountOfAsync(owner.TenantId, tender, moneyAccountId, ct);
        var date = Payload.Date(p, "businessDate");
        // The module is the event type up to its first '.': for example "abc.def" gives "abc". The
        // event type must contain a '.'; otherwise IndexOf returns -1 and the range throws.
        var module = e.EventType[..e.EventType.IndexOf('.')];

        var doc = new PartyPayment
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            CounterId = counterId, ShiftId = shiftId, StaffId = staff.StaffId,
            PartyType = party, Purpose = purpose, PartyId = partyId, PartyName = partyName,
            Amount = amount, Tender = tender,
            MoneyAccountId = moneyAccountId, MoneyAccountName = Payload.StrOrNull(p, "moneyAccountName"),
            Reference = Payload.StrOrNull(p, "reference"), Number = Payload.Str(p, "number"),
            BusinessDate = date, PostedAtUtc = e.OccurredAtUtc,
        };

        // Worked cases for the switch below: a 1000 supplier settlement gives Debit 2000 1000 and
        // Credit account 1000. A 1000 customer advance gives Debit account 1000 and Credit 2100
        // 1000.
        var drawer = tender == Tender.Cash ? shiftId : null;

        //  The lines replicate the live posting too: an advance moves its own carve-out (2100
        //  customer / 1160 supplier) and otherwise clears the matching control (1100 / 2000);
        //  the money account side carries the drawer and tender. Refunds run the advance back
        //  the other way.
        var draft = purpose switch
        {
            PaymentPurpose.Advance when toMe =>
                new JournalDraft().Debit(account, amount, shiftId: drawer, tender: tender)
                    .Credit("2100", amount, party, partyId),
            PaymentPurpose.AdvanceRefund when toMe =>
                new JournalDraft().Debit("2100", amount, party, partyId)
                    .Credit(account, amount, shiftId: drawer, tender: tender),
            PaymentPurpose.Advance =>
                new JournalDraft().Debit("1160", amount, party, partyId)
                    .Credit(account, amount, shiftId: drawer, tender: tender),
            PaymentPurpose.AdvanceRefund =>
                new JournalDraft()
                    .Debit(account, amount, shiftId: drawer, tender: tender)
                    .Credit("1160", amount, party, partyId),
            _ when toMe =>
                new JournalDraft().Debit(account, amount, shiftId: drawer, tender: tender)
                    .Credit("1100", amount, party, partyId),
            _ =>
                new JournalDraft().Debit("2000", amount, party, partyId)
                    .Credit(account, amount, shiftId: drawer, tender: tender),
        };
        _db.PartyPayments.Add(doc);

        // Allocations are numbered 1-based in payload order. Each points back to this payment and
        // party, and a missing documentNumber is stored as "".
        int line = 0;
        foreach (var a in Payload.Each(p, "allocations"))
        {
            _db.PaymentAllocations.Add(new PaymentAllocation
            {
                Id = Ids.New(), TenantId = owner.TenantId, PaymentId = id,
                PartyType = party, PartyId = partyId,
                SourceType = Payload.Str(a, "sourceType"), SourceId = Payload.Get<Guid>(a, "sourceId"),
                DocumentNumber = Payload.StrOrNull(a, "documentNumber") ?? "",
                Amount = Payload.Dec(a, "amount"), LineNo = ++line,
            });
        }

        // The description's verb follows the same purpose and direction as the journal lines.
        var what = purpose switch
        {
            PaymentPurpose.Advance when toMe => "Advance from",
            PaymentPurpose.Advance => "Advance paid to",
            PaymentPurpose.AdvanceRefund when toMe => "Advance refunded to",
            PaymentPurpose.AdvanceRefund => "Advance returned by",
            _ => toMe ? "Received from" : "Paid to",
        };

        // The journal source type is the module, not a fixed string, so it follows the event that
        // carried the payment.
        await _journal.PostAsync(staff, date, module, id, doc.Number,
            $"{what} {partyName}", draft, ct);
    }
    #endregion Methods
}
