/*
 * Replays one cash-movement sync event during a restore. It reads the payload, skips movements
 * that already exist, and resolves the acting staff and drawer shift. It checks that the named
 * accounts exist here, then builds a CashMovement row and a journal whose debit and credit both
 * carry the movement amount. The movement kind picks the accounts, the narration and the journal
 * type. The row is added to the context before the journal is posted through _journal, which
 * receives the movement id and number as its source.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    /// <summary>
    /// One cash movement: the row, and the same journal a live posting writes for it.
    /// A movement already present is left alone. An account that is not on this PC
    /// throws <see cref="NotRecoveredException"/>, so the movement is recorded by hand.
    /// </summary>
    private async Task CashMovementAsync(Actor owner, SyncEventDto e, JsonElement p,
        CancellationToken ct)
    {
        var id = Payload.Id(p, "id");

        // This makes replaying the same event harmless: the second pass returns before any lookup,
        // check or write.
        if (await _db.CashMovements.AnyAsync(x => x.Id == id, ct)) return;
        // The actor comes from the payload's staffId and staffName fields, with the owner and
        // event passed along, and the journal is posted as that actor.
        var actor = await ActorAsync(owner, e, p, ct, staffIdField: "staffId", staffNameField: "staffName");

        var kind = Payload.Get<CashMovementKind>(p, "kind");
        var amount = Payload.Dec(p, "amount");
        var tender = Payload.Get<Tender>(p, "tender");
        var account = Payload.Str(p, "accountCode");
        var counterId = Payload.GuidOrNull(p, "counterId");
        // Cash, a bank deposit and a bank withdrawal go through the drawer, so they
        // carry its shift.
        var shiftId = tender == Tender.Cash
            || kind is CashMovementKind.BankDeposit or CashMovementKind.BankWithdrawal
            ? await DrawerAsync(p, counterId, ct, "shiftId") : null;

        // This check runs before any row is built, so a missing account stops the replay with
        // nothing added. For an expense, the message names the category, trying categoryName first
        // and then category.
        if (!await _db.Accounts.AnyAsync(a => a.Code == account, ct)) throw new NotRecoveredException(
            kind == CashMovementKind.Expense
                ? "Its expense category (" + (Payload.StrOrNull(p, "categoryName") ?? Payload.StrOrNull(p, "category"))
                    + ") was added on the old store PC after the backup. Add it again, then record the expense by hand."
                : "Its bank or wallet account was added on the old store PC after the backup. Add the account again, then record this by hand.");

        var moneyAccountId = Payload.GuidOrNull(p, "moneyAccountId");
        var toMoneyAccountId = Payload.GuidOrNull(p, "toMoneyAccountId");
        // An id with no matching money account leaves money null. The lookup is read-only, since
        // only its account code and kind are used below.
        var money = moneyAccountId is { } mid
            ? await _db.MoneyAccounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == mid, ct) : null;

        // A movement on a bank or wallet account that is not here has no book to be
        // posted to; only an expense falls back to its own account lookup.
        if (moneyAccountId.HasValue && money is null && kind != CashMovementKind.Expense)
            throw new NotRecoveredException("Its bank or wallet account was added on the old store PC after the backup. Add the account again, then record this by hand.");

        var on = Payload.Date(p, "businessDate");
        // CounterId is kept only for cash tender. CommandId falls back to the event id when the
        // payload has none.
        var m = new CashMovement
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId, Kind = kind,
            Category = Payload.StrOrNull(p, "category"), AccountCode = account,
            Amount = amount, Tender = tender,
            CounterId = tender == Tender.Cash ? counterId : null,
            ShiftId = shiftId, Payee = Payload.StrOrNull(p, "payee"),
            Reference = Payload.StrOrNull(p, "reference"), Notes = Payload.StrOrNull(p, "notes"),
            BusinessDate = on, PostedAtUtc = e.OccurredAtUtc,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = actor.StaffId, MoneyAccountId = moneyAccountId,
            MoneyAccountName = Payload.StrOrNull(p, "moneyAccountName"),
            ToMoneyAccountId = toMoneyAccountId,
            ToMoneyAccountName = Payload.StrOrNull(p, "toMoneyAccountName"),
            ApprovedByName = Payload.StrOrNull(p, "approvedByName"),
            Number = Payload.Str(p, "number"),
        };

        // With no money account, the bank-side leg uses account 1010 with BankTransfer tender.
        // With one, it uses that account's own code and the tender its kind maps to.
        var settleAccount = money?.AccountCode ?? "1010";
        var settleTender = money is null ? Tender.BankTransfer : MoneyAccountKinds.TenderOf(money.Kind);
        JournalDraft journal;
        string narration;
        string jt;
        switch (kind)
        {
            case CashMovementKind.Expense:
                // The debit goes to the payload's accountCode, and the credit goes to whatever
                // account AccountOfAsync gives for this tender and money account. For example, a
                // cash expense of 50 debits the category account 50 and credits the tender account
                // 50 on the drawer shift.
                var tenderAccount = await AccountOfAsync(owner.TenantId, tender, moneyAccountId, ct);
                journal = new JournalDraft()
                    .Debit(account, amount)
                    .Credit(tenderAccount, amount, shiftId: shiftId, tender: tender);
                narration = "Expense: " + (Payload.StrOrNull(p, "categoryName") ?? m.Category)
                          + (m.Payee is { Length: > 0 } pay ? ", " + pay : string.Empty);
                jt = "expense";
                break;
            case CashMovementKind.BankDeposit:
                // Cash leaves account 1000 on the drawer shift and lands on the bank-side account.
                journal = new JournalDraft()
                    .Debit(settleAccount, amount, tender: settleTender)
                    .Credit("1000", amount, shiftId: shiftId, tender: Tender.Cash);
                narration = "Cash deposited to " + (m.MoneyAccountName ?? "the bank");
                jt = "bank_deposit";
                break;
            case CashMovementKind.BankWithdrawal:
                journal = new JournalDraft()
                    .Debit("1000", amount, shiftId: shiftId, tender: Tender.Cash)
                    .Credit(settleAccount, amount, tender: settleTender);
                narration = "Cash drawn from " + (m.MoneyAccountName ?? "the bank");
                jt = "bank_withdrawal";
                break;
            case CashMovementKind.OwnerDrawing:
                // When a money account was found, the owner's drawing comes out of it. Otherwise
                // it comes out of account 1000 on the drawer shift.
                journal = money is not null
                    ? new JournalDraft().Debit("3200", amount).Credit(settleAccount, amount, tender: settleTender)
                    : new JournalDraft().Debit("3200", amount).Credit("1000", amount, shiftId: shiftId, tender: Tender.Cash);
                narration = "Owner took cash from " + (m.MoneyAccountName ?? "the drawer");
                jt = "owner_drawing";
                break;
            case CashMovementKind.OwnerCapital:
                // This mirrors the drawing above: capital is credited to 3000, and the debit goes
                // to the money account when one was found, or else to the drawer.
                journal = money is not null
                    ? new JournalDraft().Debit(settleAccount, amount, tender: settleTender).Credit("3000", amount)
                    : new JournalDraft().Debit("1000", amount, shiftId: shiftId, tender: Tender.Cash).Credit("3000", amount);
                narration = "Owner put in cash to " + (m.MoneyAccountName ?? "the drawer");
                jt = "owner_capital";
                break;
            default:
                // Any other kind is treated as a transfer between two money accounts. Both must be
                // found here; the destination is debited and the source credited, each with the
                // tender of its own kind.
                var to = toMoneyAccountId is { } tid
                    ? await _db.MoneyAccounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == tid, ct) : null;
                if (to is null || money is null)
                    throw new NotRecoveredException("One of the two accounts it moved money between is not on this PC. Add the account again, then record this by hand.");
                journal = new JournalDraft()
                    .Debit(to.AccountCode, amount, tender: MoneyAccountKinds.TenderOf(to.Kind))
                    .Credit(settleAccount, amount, tender: settleTender);
                // The narration uses the names carried in the payload, not the names of the
                // accounts looked up here.
                narration = "Moved from " + m.MoneyAccountName + " to " + m.ToMoneyAccountName;
                jt = "money_transfer";
                break;
        }
        // The row is added only after every check and lookup above has passed, so a
        // NotRecoveredException leaves no movement in the context.
        _db.CashMovements.Add(m);
        await _journal.PostAsync(actor, on, jt, id, m.Number, narration, journal, ct);
    }
}
