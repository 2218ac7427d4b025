/*
 * Replays the two kinds of opening balance: one for a bank or wallet money account, and one for a
 * customer or supplier. Each handler skips ids it already holds and requires the account or party
 * to exist locally. Each records a row and posts a two-line journal entry against 3100. The sign
 * of the amount decides which side each leg goes on.
 */
using System.Text.Json;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    private async Task MoneyOpeningAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        // Re-applying an opening whose id is stored does nothing.
        var id = Payload.Id(p, "id");
        if (await _db.MoneyAccountOpenings.AnyAsync(x => x.Id == id, ct))
            return;

        var accountId = Payload.Get<Guid>(p, "moneyAccountId");
        // The money account must already exist locally; its AccountCode and Kind drive the
        // posting.
        var account = await _db.MoneyAccounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == accountId, ct)
            ?? throw new NotRecoveredException("Its bank or wallet account was added on the old store PC after the backup. " +
                                               "Add the account again, then enter its opening balance.");

        var staff = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        var amount = Payload.Dec(p, "amount", 0m);
        var asOfDate = Payload.Date(p, "asOfDate");
        // The payload's account name wins; otherwise a label is built from the stored name and
        // number.
        var label = Payload.StrOrNull(p, "moneyAccountName") ?? MoneyAccountKinds.Label(account.Name, account.Number);
        // Only the exact string "adjustment" marks an adjustment; any other kind, or none, is
        // stored as "opening".
        var adjustment = Payload.StrOrNull(p, "kind") == "adjustment";
        var row = new MoneyAccountOpening
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId,
            MoneyAccountId = account.Id, AccountCode = account.AccountCode, AccountName = label,
            Kind = adjustment ? "adjustment" : "opening", Amount = amount, AsOfDate = asOfDate,
            Notes = Payload.StrOrNull(p, "notes"), PostedAtUtc = e.OccurredAtUtc,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = staff.StaffId, StaffName = staff.StaffName, Number = Payload.Str(p, "number")
        };

        // The tender implied by the account's kind goes on the money-account leg only.
        var tender = MoneyAccountKinds.TenderOf(account.Kind);
        // A positive amount debits the money account and credits 3100. Any other amount posts the
        // reverse, negated: -500 gives Debit 3100 500 and Credit account 500, and 0 takes this
        // second branch with zero legs.
        var journal = amount > 0
            ? new JournalDraft().Debit(account.AccountCode, amount, tender: tender)
                .Credit("3100", amount)
            : new JournalDraft().Debit("3100", -amount)
                .Credit(account.AccountCode, -amount, tender: tender);

        _db.MoneyAccountOpenings.Add(row);
        // An adjustment's text shows its notes; an opening's text shows the as-of date as
        // dd-MM-yyyy.
        await _journal.PostAsync(staff, asOfDate, "money_opening", row.Id, row.Number,
            adjustment ? $"Opening balance adjustment of {label}: {row.Notes}" : $"Opening balance of {label} as of {asOfDate:dd-MM-yyyy}",
            journal, ct);
    }

    private async Task PartyOpeningAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        if (await _db.PartyOpeningBalances.AnyAsync(x => x.Id == id, ct))
            return;

        var type = Payload.Get<PartyType>(p, "partyType");
        var partyId = Payload.Get<Guid>(p, "partyId");
        var customer = type == PartyType.Customer;
        // The name is looked up in customers or in suppliers, according to partyType. No match
        // leaves it null, which fails the event.
        var partyName = customer
            ? await _db.Customers.AsNoTracking().Where(c => c.Id == partyId).Select(c => c.Name).SingleOrDefaultAsync(ct)
            : await _db.Suppliers.AsNoTracking().Where(c => c.Id == partyId).Select(c => c.Name).SingleOrDefaultAsync(ct);
        if (partyName == null)
            throw new NotRecoveredException($"Its {(customer ? "customer" : "supplier")} is not on this PC.");

        var staff = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        var amount = Payload.Dec(p, "amount", 0m);
        var asOfDate = Payload.Date(p, "asOfDate");
        var row = new PartyOpeningBalance
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId,
            PartyType = type, PartyId = partyId, PartyName = partyName,
            Amount = amount, AsOfDate = asOfDate, Notes = Payload.StrOrNull(p, "notes"),
            PostedAtUtc = e.OccurredAtUtc,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId, StaffId = staff.StaffId,
            Number = Payload.Str(p, "number")
        };

        // A positive balance debits a customer's control account and credits a supplier's;
        // a negative balance posts the reverse
        var absolute = Math.Abs(amount);
        var positive = amount > 0;
        var controlCode = customer ? "1100" : "2000";
        // Worked cases: a customer at +1000 gives Debit 1100 1000 and Credit 3100 1000. A supplier
        // at +1000 gives Debit 3100 1000 and Credit 2000 1000. A customer at -200 gives Debit 3100
        // 200 and Credit 1100 200. Zero is not positive, so a customer at zero takes the second
        // branch.
        var journal = positive == customer
            ? new JournalDraft().Debit(controlCode, absolute, type, partyId).Credit("3100", absolute)
            : new JournalDraft().Debit("3100", absolute).Credit(controlCode, absolute, type, partyId);

        _db.PartyOpeningBalances.Add(row);
        // Any amount that is not positive, zero included, is described as a correction showing the
        // notes.
        await _journal.PostAsync(staff, asOfDate, "party_opening", row.Id, row.Number,
            positive ? $"Opening balance for {partyName} as of {asOfDate:dd-MM-yyyy}" : $"Opening balance correction for {partyName}: {row.Notes}",
            journal, ct);
    }
}
