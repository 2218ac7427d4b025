using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>
/// Cash movements with customers and suppliers.
///
/// Every shape rests on one balance the system already keeps: a customer's
/// balance is the 1100 receivable sub-account, a supplier's is its 2000 payable
/// sub-account. The payment and every kind of money returned in its place is
/// posted against the party's account, with the cash (or bank / card slip) on
/// the other side.
///
/// Getting money <em>from</em> a customer:
///   - settling a bill still outstanding: debit cash / credit 1100;
///   - a down payment on an order not yet delivered: debit cash / credit 2100 — kept aside;
///   - returning a down payment the order didn't need back: debit 2100 / credit cash.
///
/// Paying <em>to</em> a supplier — the mirror image:
///   - settling a posted purchase: debit 2000 / credit cash;
///   - paying in advance of goods: debit 1160 / credit cash;
///   - getting an advance back: debit cash / credit 1160.
///
/// A supplier advance is deliberately <em>not</em> credit on 2000: 1160 carries it, so
/// "we owe them" stays exactly what 2000 means.
///
/// Checks made on every posting:
///  - an identical resubmission returns the payment it made, writing nothing;
///  - paying more than is outstanding, or taking back more than the advance covers, is
///    refused rather than refunding or settling for more than is owed.
/// </summary>
public sealed class PartyPaymentService(
    IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering,
    JournalPoster journal, ILedgerQueries ledger, Outbox outbox, IClock clock,
    MoneyAccountService moneyAccounts)
{
    // -------------------------------------------------------------------- post

    /// <summary>Record a receipt or payment, settling the bills the people at the counter chose.</summary>
    public async Task<PartyPaymentDto> PostAsync(Actor actor, PostPartyPaymentRequest r, CancellationToken ct)
    {
        // A customer takes a receipt; a supplier takes a payment. One code path, both ways.
        var isCustomer = r.PartyType == PartyTypeDto.Customer;
        var purpose = (PaymentPurpose)r.Purpose;

        actor.Require(purpose == PaymentPurpose.AdvanceRefund
            ? (isCustomer ? "advance.refund" : "payment.receive")
            : (isCustomer ? "payment.receive" : "payment.make"));
        var hash = RequestHash.Of(r);
        var tender = (Tender)r.Tender;

        // Credit and advance move no money to or from the party: such a tender is refused.
        if (tender is Tender.OnAccount or Tender.Advance)
        {
            throw new DomainException("payment.bad_tender", "Choose how the money was paid: cash, bank, card or wallet.");
        }

        // Which way the money flows, and the document it makes. A plain payment settles
        // what is owed; an advance puts money ahead of goods or services; a refund takes
        // an unused advance back.
        var (documentType, prefix, verb) = (purpose, isCustomer) switch
        {
            (PaymentPurpose.Advance, true) => ("customer_deposit", "DP", "Advance from"),
            (PaymentPurpose.AdvanceRefund, true) => ("advance_refund", "RF", "Advance refunded to"),
            (PaymentPurpose.Advance, false) => ("supplier_advance", "SA", "Advance paid to"),
            (PaymentPurpose.AdvanceRefund, false) => ("supplier_advance_refund", "SR", "Advance returned by"),
            (_, true) => ("customer_receipt", "RC", "Received from"),
            (_, false) => ("supplier_payment", "PV", "Paid to"),
        };

        var paymentId = await uow.WriteAsync(async () =>
        {
            // Posting with the same key again gets the receipt back, and writes nothing.
            if (await guard.ExistingResultAsync(r.CommandId, "party.payment", hash, ct) is { } prior)
            {
                return prior;
            }

            Money.Exact(r.Amount, "amount");
            if (r.Amount <= 0)
            {
                throw new DomainException("payment.not_positive", "Enter the amount received or paid.");
            }

            string name;
            if (isCustomer)
            {
                name = (await db.Customers.AsNoTracking()
                    .SingleOrDefaultAsync(c => c.Id == r.PartyId && c.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Customer", r.PartyId)).Name;
            }
            else
            {
                name = (await db.Suppliers.AsNoTracking()
                    .SingleOrDefaultAsync(s => s.Id == r.PartyId && s.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Supplier", r.PartyId)).Name;
            }

            // -------- The party's standing ---- overdrawing it is refused, not refunded.
            {
                // A payment may take no more than what is still owed; a refund of an advance
                // no more than the advance still held.
                if (purpose == PaymentPurpose.Settlement)
                {
                    var balance = isCustomer
                        ? await ledger.PartyBalanceAsync("1100", r.PartyId, ct)
                        : -(await ledger.PartyBalanceAsync("2000", r.PartyId, ct));

                    if (r.Amount > balance)
                    {
                        throw new DomainException(
                            "payment.exceeds_balance",
                            isCustomer
                                ? $"{name} owes Rs {Money.Format(Math.Max(0, balance))}. " +
                                  "To keep the rest for later purchases, record it as an advance."
                                : $"{name} is owed Rs {Money.Format(Math.Max(0, balance))}. " +
                                  "To pay ahead for goods not yet received, record it as an advance.",
                            new Dictionary<string, object?> { ["balance"] = balance, ["amount"] = r.Amount });
                    }
                }
                else if (purpose == PaymentPurpose.AdvanceRefund)
                {
                    var advance = isCustomer
                        ? -(await ledger.PartyBalanceAsync("2100", r.PartyId, ct))
                        : await ledger.PartyBalanceAsync("1160", r.PartyId, ct);

                    if (r.Amount > advance)
                    {
                        throw new DomainException(
                            "advance.insufficient",
                            $"{name} has Rs {Money.Format(Math.Max(0, advance))} of advance left to refund.",
                            new Dictionary<string, object?> { ["available"] = advance, ["requested"] = r.Amount });
                    }
                }
            }

            // -------- The bills it settles ---- chosen by whoever took the money

            // Only a payment or a receipt can settle a named bill. An advance does no
            // such thing — it is kept aside against what comes later — and a refund has
            // no bill to settle either. A list on one of those is refused, not ignored.
            if (purpose != PaymentPurpose.Settlement && r.Allocations is { Count: > 0 })
            {
                throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?>
                {
                    ["allocations"] = "Only a payment of what is owed settles bills: an advance and its refund name none.",
                });
            }

            var chosen = await ChosenBillsAsync(
                actor, r,
                isCustomer ? PartyType.Customer : PartyType.Supplier,
                name, ct);

            Guid? shiftId = null;
            if (tender == Tender.Cash)
            {
                if (r.CounterId is not { } counterId)
                {
                    throw new DomainException("payment.counter_required", "Choose the counter whose drawer the cash goes through.");
                }

                var shift = await db.Shifts.AsNoTracking()
                    .SingleOrDefaultAsync(s => s.CounterId == counterId && s.TenantId == actor.TenantId
                        && s.BranchId == actor.BranchId && s.Status == ShiftStatus.Open, ct)
                    ?? throw new DomainException("shift.not_open", "Open a shift on that counter first; cash must pass through a counted drawer.");
                shiftId = shift.Id;
            }

            // Whose money this is — the cashbox or the bank account it went through.
            // The account rides with the payment.
            var choice = await moneyAccounts.ChooseAsync(
                actor.TenantId, tender, r.MoneyAccountId, ct, field: "moneyAccountId");

            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            var now = clock.UtcNow;
            var businessDate = clock.BusinessDate(now);

            var payment = new PartyPayment
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                BranchId = actor.BranchId,
                CounterId = r.CounterId,
                ShiftId = shiftId,
                PartyType = isCustomer ? PartyType.Customer : PartyType.Supplier,
                Purpose = purpose,
                PartyId = r.PartyId,
                PartyName = name,
                Amount = r.Amount,
                Tender = tender,
                MoneyAccountId = choice.MoneyAccountId,
                MoneyAccountName = choice.Name,
                Reference = string.IsNullOrWhiteSpace(r.Reference) ? null : r.Reference.Trim(),
                Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim(),
                BusinessDate = businessDate,
                PostedAtUtc = now,
                CommandId = r.CommandId,
                StaffId = actor.StaffId,
            };

            // A payment to a supplier is numbered in the purchase document series;
            // everything else in its own branch series.
            payment.Number = documentType == "supplier_payment"
                ? await numbering.NextPurchaseDocumentAsync(actor.TenantId, branch, "supplier_payment", businessDate, ct)
                : await numbering.NextAsync(actor.TenantId, actor.BranchId, null, documentType, $"{branch.Code}-{prefix}", ct);
            var moneyAccountCode = choice.AccountCode;

            // Only cash is tied to the shift whose drawer it went through.
            Guid? drawerShiftId = tender == Tender.Cash ? shiftId : null;
            var partyType = payment.PartyType;

            // One balanced entry, the money side against the party's account.
            JournalDraft draft = purpose switch
            {
                // Money in ahead of goods: the cash is ours, but it is the customer's.
                PaymentPurpose.Advance when isCustomer =>
                    new JournalDraft().Debit(moneyAccountCode, r.Amount, null, null, drawerShiftId, tender)
                        .Credit("2100", r.Amount, partyType, r.PartyId),
                // Money out ahead of goods: the supplier's 2000 is untouched — 1160 carries it.
                PaymentPurpose.Advance =>
                    new JournalDraft()
                        .Debit("1160", r.Amount, partyType, r.PartyId)
                        .Credit(moneyAccountCode, r.Amount, null, null, drawerShiftId, tender),

                // An advance returned to a customer: cash out, the deposit no longer held.
                PaymentPurpose.AdvanceRefund when isCustomer =>
                    new JournalDraft()
                        .Debit("2100", r.Amount, partyType, r.PartyId)
                        .Credit(moneyAccountCode, r.Amount, null, null, drawerShiftId, tender),
                // An advance taken back from a supplier: cash in, 1160 cleared.
                PaymentPurpose.AdvanceRefund =>
                    new JournalDraft().Debit(moneyAccountCode, r.Amount, null, null, drawerShiftId, tender)
                        .Credit("1160", r.Amount, partyType, r.PartyId),

                // Money in: the cash is ours and the bill is settled.
                _ when isCustomer =>
                    new JournalDraft().Debit(moneyAccountCode, r.Amount, null, null, drawerShiftId, tender)
                        .Credit("1100", r.Amount, partyType, r.PartyId),
                // Money out: the supplier bill is settled.
                _ =>
                    new JournalDraft()
                        .Debit("2000", r.Amount, partyType, r.PartyId)
                        .Credit(moneyAccountCode, r.Amount, null, null, drawerShiftId, tender),
            };

            // The payment and the bills it settled, in the order they were chosen.
            db.PartyPayments.Add(payment);
            var line = 0;
            foreach (var (bill, amount) in chosen)
            {
                db.PaymentAllocations.Add(new PaymentAllocation
                {
                    Id = Ids.New(),
                    TenantId = actor.TenantId,
                    PaymentId = payment.Id,
                    PartyType = payment.PartyType,
                    PartyId = r.PartyId,
                    SourceType = bill.SourceType,
                    SourceId = bill.SourceId,
                    DocumentNumber = bill.Number,
                    Amount = amount,
                    LineNo = ++line,
                });
            }

            await journal.PostAsync(
                actor, businessDate, documentType, payment.Id, payment.Number,
                $"{verb} {name}", draft, ct);

            await outbox.AddAsync(actor, $"{documentType}.posted", "party_payment", payment.Id, new
            {
                paymentId = payment.Id,
                number = payment.Number,
                partyType = payment.PartyType,
                purpose = payment.Purpose,
                partyId = payment.PartyId,
                amount = payment.Amount,
                tender = payment.Tender,
                businessDate = payment.BusinessDate,
                moneyAccountId = payment.MoneyAccountId, moneyAccountName = payment.MoneyAccountName,
                // What a payment settled — the bills' own numbers, in the order
                // they were chosen, so a print job does not have to come back
                // for the details.
                allocations = chosen.Count == 0 ? null : chosen
                    .Select(c => new { sourceType = c.bill.SourceType, sourceId = c.bill.SourceId, number = c.bill.Number, amount = c.amount })
                    .ToList(),
                counterId = payment.CounterId,
                shiftId = payment.ShiftId,
                reference = payment.Reference,
                partyName = payment.PartyName,
                // Who took the money: the name rides the event so the
                // print job needs no second lookup to put it on the slip.
                staffId = payment.StaffId,
                staffName = actor.StaffName,
                commandId = payment.CommandId,
            }, ct);

            guard.Record(actor, r.CommandId, "party.payment", hash, "party_payment", payment.Id);
            return payment.Id;
        }, ct);

        return await GetAsync(actor, paymentId, ct);
    }

    /// <summary>
    /// The bills a payment was told about, with what each of them takes — the
    /// rows behind <c>allocations</c> on the request. The cashier picked
    /// them off the party's own account, and a row that no longer checks out
    /// is refused outright rather than skipped.
    /// </summary>
    private async Task<List<(OpenItems.Charge bill, decimal amount)>> ChosenBillsAsync(
        Actor actor, PostPartyPaymentRequest r, PartyType partyType, string name, CancellationToken ct)
    {
        IReadOnlyList<PaymentAllocationInput> asked = r.Allocations ?? [];
        var result = new List<(OpenItems.Charge bill, decimal amount)>();
        if (asked.Count == 0)
        {
            return result;
        }

        // Whether a cashier may choose the bills at all is one switch on the shop
        // (Settings › Payments › Khata). Off, a list that names bills is refused
        // rather than half-applied.
        var khata = ShopSettingsService.KhataOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
        if (!khata.MayChooseBills)
        {
            throw new DomainException("payment.allocation_off", "This shop's payments settle the oldest bills first (Settings › Payments › Khata). Take the payment without choosing bills, or ask the owner to allow choosing.", new Dictionary<string, object?>
            {
                ["allocations"] = "Choosing bills is switched off for this shop.",
            });
        }

        // Only what is actually open counts: a bill settled in the meantime has
        // nothing left to give, and saying so is better than recording an
        // allocation that settles nothing.
        var open = await OpenItems.ChargesAsync(db, actor.TenantId, partyType, r.PartyId, ct);
        var detail = new Dictionary<string, object?>();

        for (var i = 0; i < asked.Count; i++)
        {
            var pick = asked[i];
            var key = $"allocations[{i}]";
            var charge = open.FirstOrDefault(c => c.SourceType == pick.SourceType && c.SourceId == pick.SourceId);

            if (charge is null || charge.Due <= 0m)
            {
                detail[key] = charge is null
                    ? $"This is not a bill on {name}'s account."
                    : $"{charge.Number} is already settled.";
                continue;
            }

            // The same bill twice in the list would settle it against the money twice
            // over — and each row alone might look fine.
            if (asked.Take(i).Any(p => p.SourceType == pick.SourceType && p.SourceId == pick.SourceId))
            {
                detail[key] = $"{charge.Number} is chosen twice.";
                continue;
            }

            if (pick.Amount <= 0m || Math.Round(pick.Amount, 2) != pick.Amount)
            {
                detail[key + ".amount"] = "Enter an amount above 0 with at most 2 decimals.";
                continue;
            }

            // More than is still due would pay the bill twice over.
            if (pick.Amount > charge.Due)
            {
                detail[key + ".amount"] = $"Rs {Money.Format(charge.Due)} is still due on {charge.Number}; Rs {Money.Format(pick.Amount)} is more.";
                continue;
            }

            result.Add((charge, pick.Amount));
        }

        // What the picked bills need must be covered by the money offered: you pay
        // bills, a bill does not raise the payment.
        if (detail.Count == 0 && result.Sum(x => x.amount) > r.Amount)
        {
            detail["allocations"] =
                $"The chosen bills add up to Rs {Money.Format(result.Sum(x => x.amount))}, " +
                $"more than the payment of Rs {Money.Format(r.Amount)}.";
        }

        if (detail.Count > 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", detail);
        }
        return result;
    }

    private static string DocumentType(PartyPayment p) => (p.Purpose, p.PartyType) switch
    {
        (PaymentPurpose.Advance, PartyType.Customer) => "customer_deposit",
        (PaymentPurpose.AdvanceRefund, PartyType.Customer) => "advance_refund",
        (PaymentPurpose.Advance, _) => "supplier_advance",
        (PaymentPurpose.AdvanceRefund, _) => "supplier_advance_refund",
        (_, PartyType.Customer) => "customer_receipt",
        _ => "supplier_payment",
    };

    // -------------------------------------------------------------------- read

    /// <summary>A party payment as a receipt — also what a reprint prints from.</summary>
    /// <remarks>
    /// Carries the bills the payment settled when it is a plain payment, and the
    /// party's balance and advance balance as they stand now.
    /// </remarks>
    public async Task<PartyPaymentDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var p = await db.PartyPayments.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Payment", id);

        // What the party owes or is owed: debit − credit on a customer's account,
        // the other way round on a supplier's.
        var balance = p.PartyType == PartyType.Customer
            ? await ledger.PartyBalanceAsync("1100", p.PartyId, ct)
            : -(await ledger.PartyBalanceAsync("2000", p.PartyId, ct));

        // The advance held for a customer, or paid ahead to a supplier.
        var advance = p.PartyType == PartyType.Customer
            ? -(await ledger.PartyBalanceAsync("2100", p.PartyId, ct))
            : await ledger.PartyBalanceAsync("1160", p.PartyId, ct);

        // The bills this payment settled. An advance or a refund names no bill
        // of its own, so those slips carry nothing.
        IReadOnlyList<SettlementDto>? settlements = null;
        if (p.Purpose == PaymentPurpose.Settlement)
        {
            var charges = await OpenItems.ChargesAsync(db, actor.TenantId, p.PartyType, p.PartyId, ct);
            settlements = OpenItems.SettledBy(charges).GetValueOrDefault((DocumentType(p), p.Id)) ?? [];
        }

        return new PartyPaymentDto(
            p.Id, p.Number, (PartyTypeDto)p.PartyType, p.PartyId, p.PartyName, p.Amount, (TenderDto)p.Tender,
            p.Reference, p.BusinessDate, p.PostedAtUtc,
            balance, (PaymentPurposeDto)p.Purpose,
            advance,
            p.MoneyAccountId, p.MoneyAccountName,
            settlements);
    }

    // -------------------------------------------------------------- statement

    /// <summary>
    /// A customer's or supplier's account over a period: the bills and
    /// payments behind the one figure they came in to ask — how much is owed,
    /// and why.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One row per journal line on the party's account inside the period, read
    /// from the journal and nowhere else, with the running balance carried from
    /// every posting before the period's start.
    /// </para>
    /// <para>
    /// Alongside it: the bills still open, the same bills with their detail, and
    /// the party's advance account with its own running balance.
    /// </para>
    /// </remarks>
    public async Task<StatementDto> StatementAsync(
        Actor actor, PartyTypeDto type, Guid partyId, DateOnly? from, DateOnly? to,
        CancellationToken ct, bool items = false)
    {
        actor.Require(type == PartyTypeDto.Customer
            ? "payment.receive"   // a customer account is read off a cashier's till
            : "payment.make");    // a supplier account off a purchaser's desk

        // The party's name and whether it exists at all: a statement for a
        // customer or supplier that isn't there is a 404, not an empty sheet.
        var name = type == PartyTypeDto.Customer
            ? await db.Customers.AsNoTracking()
                .Where(c => c.Id == partyId && c.TenantId == actor.TenantId)
                .Select(c => c.Name).SingleOrDefaultAsync(ct)
            : await db.Suppliers.AsNoTracking()
                .Where(s => s.Id == partyId && s.TenantId == actor.TenantId)
                .Select(s => s.Name).SingleOrDefaultAsync(ct);
        if (name is null)
        {
            throw new NotFoundException(type == PartyTypeDto.Customer ? "Customer" : "Supplier", partyId);
        }

        if (from is { } f && to is { } t && t < f)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["to"] = "The end date is before the start date." });
        }

        var account = type == PartyTypeDto.Customer ? "1100" : "2000";
        // A customer owes debit − credit already; a supplier owes the opposite
        // way round.
        var sign = type == PartyTypeDto.Customer ? 1m : -1m;

        // Every journal line on the party's account, with the entry that holds
        // it: BusinessDate and the memo are entry-level, everything else is a
        // line.
        var joined =
            from l in db.JournalLines.AsNoTracking()
            join e in db.JournalEntries.AsNoTracking() on l.EntryId equals e.Id
            where l.AccountCode == account && l.PartyId == partyId && e.TenantId == actor.TenantId
            select new
            {
                e.BusinessDate, e.PostedAtUtc, e.SourceNumber, e.SourceType, e.SourceId, e.Memo,
                l.Debit, l.Credit,
                EntryId = e.Id, l.LineNo,
            };

        // PostedAtUtc then EntryId then LineNo: the balance folds in the order
        // the postings were recorded.
        var lines = (await joined.ToListAsync(ct))
            .OrderBy(x => x.PostedAtUtc)
            .ThenBy(x => x.EntryId)
            .ThenBy(x => x.LineNo)
            .ToList();

        var today = clock.BusinessDate(clock.UtcNow);

        // The bills over the party's whole history, with what has settled each:
        // "what is still due" is a question about now, not about the period.
        var charges = OpenItems.Allocate(
            lines.Select(x => new OpenItems.Posting(partyId, x.SourceType, x.SourceId, x.SourceNumber, x.BusinessDate, x.PostedAtUtc, sign * (x.Debit - x.Credit))),
            await OpenItems.ChosenAsync(db, actor.TenantId,
                type == PartyTypeDto.Customer ? PartyType.Customer : PartyType.Supplier, partyId, ct));
        var settledBy = OpenItems.SettledBy(charges);

        // What the party owed where the listed period begins — over every
        // posting before it.
        var openingBalance = from is { } start
            ? lines.Where(x => x.BusinessDate < start).Sum(x => sign * (x.Debit - x.Credit))
            : 0m;

        // The rows inside the period, each with the balance carried on from the
        // opening figure. A row that reduces what is owed carries the bills it
        // settled.
        var runningBalance = openingBalance;
        var statementLines = new List<StatementLineDto>();
        var inPeriod = lines.Where(l =>
            (from is not { } periodStart || l.BusinessDate >= periodStart) &&
            (to is not { } periodEnd || l.BusinessDate <= periodEnd));
        foreach (var line in inPeriod)
        {
            var amount = sign * (line.Debit - line.Credit);
            runningBalance += amount;
            statementLines.Add(new StatementLineDto(
                line.BusinessDate, line.PostedAtUtc, line.SourceNumber, line.SourceType, line.Memo,
                line.Debit, line.Credit, runningBalance, line.SourceId,
                amount < 0m ? settledBy.GetValueOrDefault((line.SourceType, line.SourceId)) : null));
        }

        // The bills that make the party owe what they owe: one row per bill with
        // something still due.
        var bills = charges
            .Where(bill => bill.Due > 0m)
            .Select(bill => bill.ToDto(today))
            .ToList();

        // The same bills with their detail, lines included when asked.
        var statementBills = await StatementBills.BuildAsync(db, charges, today, from, to, items, ct);

        // And the advance ahead of goods or services, which is not a bill: the
        // party's 2100 (customer) or 1160 (supplier) account with its running balance.
        var advanceAccount = type == PartyTypeDto.Customer ? "2100" : "1160";

        var advanceRows = await (
            from l in db.JournalLines.AsNoTracking()
            join e in db.JournalEntries.AsNoTracking() on l.EntryId equals e.Id
            where l.AccountCode == advanceAccount && l.PartyId == partyId && e.TenantId == actor.TenantId
            select new { e.BusinessDate, e.PostedAtUtc, e.SourceNumber, e.SourceType, e.SourceId, e.Memo, l.Debit, l.Credit })
            .ToListAsync(ct);

        var advanceBalance = 0m;
        var advanceLines = advanceRows
            .OrderBy(x => x.PostedAtUtc)
            .Select(x =>
            {
                advanceBalance += type == PartyTypeDto.Customer ? x.Credit - x.Debit : x.Debit - x.Credit;
                return new StatementLineDto(
                    x.BusinessDate, x.PostedAtUtc, x.SourceNumber, x.SourceType, x.Memo,
                    x.Debit, x.Credit, advanceBalance, x.SourceId, null);
            })
            .ToList();

        return new StatementDto(
            type, partyId, name, from, to,
            openingBalance, statementLines, runningBalance, advanceBalance,
            advanceLines, bills, statementBills);
    }
}
