/*
 * Builds a supplier's statement from journal lines on accounts 2000 and 1160 tagged with that
 * supplier. Lines are grouped by journal entry, and each entry is netted into a charge, a credit
 * and the part settled from the advance, then ordered by date, posting time and entry id.
 * DetailsAsync loads the source bills, payments and credit notes, so Describe can word each row.
 * The date window splits rows into an opening balance and listed lines carrying a running balance.
 * Per-kind totals, ledger balances, open items from OpenItems and bill detail from StatementBills
 * are attached to the result.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>Every rupee the store owes this supplier, written in supplier terms (contract §21). The
/// ledger posts in the ACCOUNTANT's language; here the same posting is narrated in whose invoice
/// it concerns and what was paid with it.</summary>
public sealed class SupplierStatementService(IStoreDb db, ILedgerQueries ledger, IClock clock)
{
    /// <summary>The statement kinds, in the order the totals list them.</summary>
    public static readonly IReadOnlyList<string> Kinds =
    [
        "opening_balance", "bill", "bill_voided", "payment", "advance_paid", "advance_returned",
        "credit_note", "other",
    ];

    /// <summary>
    /// Both date bounds are inclusive and either may be null to leave that side open; items is only
    /// passed through to StatementBills.
    /// </summary>
    public async Task<SupplierStatementDto> StatementAsync(Actor actor, Guid supplierId,
        DateOnly? from, DateOnly? to, CancellationToken ct, bool items = false)
    {
        // The permission check runs before any query, so an unauthorised actor learns nothing, not
        // even whether the supplier exists.
        actor.RequireAny("payment.make", "accounting.view");
        // The tenant is part of the match, so a supplier belonging to another tenant gives
        // NotFoundException, the same as an unknown id.
        var supplier = await db.Suppliers.AsNoTracking()
                           .SingleOrDefaultAsync(s => s.Id == supplierId && s.TenantId == actor.TenantId, ct)
                       ?? throw new NotFoundException(nameof(Supplier), supplierId);

        // This runs only when both bounds are given; equal dates pass and give a one-day window.
        if (from is { } f && to is { } t && t < f)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["to"] = "The end date is before the start date." });

        // Every posting that touched 2000 or 1160 for THIS supplier. A bill posts
        // both on one entry; both argue back to it — a PO-advance receipt carries the supplier on
        // 1150/1160 but no 2000 line, so filtering on 2000 alone would lose it.
        var entries = await db.JournalLines.AsNoTracking()
            .Where(l => (l.AccountCode == "2000" || l.AccountCode == "1160")
                        && l.PartyId == supplierId)
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == actor.TenantId),
                l => l.EntryId, e => e.Id,
                (l, e) => new
                {
                    EntryId = e.Id, e.BusinessDate, e.PostedAtUtc, e.SourceType, e.SourceId, e.SourceNumber, e.Memo,
                    l.AccountCode, l.Debit, l.Credit,
                })
            .ToListAsync(ct);

        var docs = entries
            .GroupBy(r => r.EntryId)
            .Select(g =>
            {
                // Every row in a group comes from the same entry, so the first row's entry fields
                // stand for all of them.
                var head = g.First();
                decimal Total(string account, bool debit) =>
                    g.Where(x => x.AccountCode == account).Sum(x => debit ? x.Debit : x.Credit);
                // Credits to 2000 are billed and debits are paid; credits to 1160 use up the
                // advance and debits to 1160 add to it.
                var billed = Total("2000", false);
                var paid = Total("2000", true);
                var advanceUsed = Total("1160", false);
                var advancePaid = Total("1160", true);
                // What moves 2000 and 1160 by the same amount on one entry nets out; the part that
                // settled the bill from the advance is kept apart.
                var fromAdvance = Math.Min(paid, advanceUsed);
                // Example: a bill of 10,000 settled 4,000 from the advance posts 2000 Cr 10,000,
                // 2000 Dr 4,000 and 1160 Cr 4,000. So fromAdvance = 4,000 and netted = 4,000 +
                // min(10,000, 0) = 4,000. That gives Charge 10,000, Credit 0 and FromAdvance
                // 4,000.
                var netted = fromAdvance + Math.Min(billed, advancePaid);
                // Rows where all three amounts come to zero are dropped by the Where below.
                return new Doc(head.EntryId, head.BusinessDate, head.PostedAtUtc,
                    head.SourceType, head.SourceId, head.SourceNumber, head.Memo,
                    Charge: billed + advanceUsed - netted,
                    Credit: paid + advancePaid - netted,
                    FromAdvance: fromAdvance);
            })
            .Where(d => d.Charge != 0 || d.Credit != 0 || d.FromAdvance != 0)
            .OrderBy(d => d.Date).ThenBy(d => d.PostedAtUtc).ThenBy(d => d.EntryId)
            .ToList();

        // Detail for the stated postings, looked up by the document each one came from.
        var refs = await DetailsAsync(docs, ct);

        // The same charges feed the settlement lookup, the open items and the bill detail;
        // settlements is keyed by (SourceType, SourceId).
        var charges = await OpenItems.ChargesAsync(db, actor.TenantId, PartyType.Supplier, supplierId, ct);
        var settlements = OpenItems.SettledBy(charges);

        // With no start date this sums nothing and the opening is 0. With from = 1 March, rows of
        // 28 Feb netting 500 and -200 give an opening of 300.
        var opening = docs.Where(d => from is { } f && d.Date < f).Sum(d => d.Charge - d.Credit);
        var running = opening;

        var lines = new List<SupplierStatementLineDto>();
        // Rows after the end date are left out of both the lines and the running balance, so the
        // final running value is the balance as at that date.
        foreach (var d in docs.Where(d => (from is not { } f || d.Date >= f) &&
                                          (to is not { } t || d.Date <= t)))
        {
            // The running balance takes the full net before the void reshaping below, which keeps
            // the net and only changes the sides it shows on.
            running += d.Charge - d.Credit;
            var (kind, text, reference, billVoided) = Describe(d, refs);
            var charge = d.Charge;
            var credit = d.Credit;
            // A void row shows only its net, on one side, never a charge and a credit together.
            if (kind == "bill_voided")
            {
                // Example: charge 300, credit 1,000 gives net -700, shown as credit 700 and charge
                // 0.
                var net = charge - credit;
                credit = Math.Max(0, -net);
                charge = Math.Max(0, net);
            }
            // Settlement detail is attached only to payment, credit_note and other rows; every
            // other kind gets null.
            lines.Add(new SupplierStatementLineDto(d.Date, d.PostedAtUtc, d.SourceType, d.SourceId, d.Number,
                kind, text, reference, charge, credit, running, billVoided,
                d.FromAdvance,
                kind is "payment" or "credit_note" or "other"
                    ? settlements.GetValueOrDefault((d.SourceType, d.SourceId)) : null));
        }

        // One total per kind, in the order of Kinds.
        var totals = lines.GroupBy(l => l.Kind).OrderBy(g => Kinds.ToList().IndexOf(g.Key)).Select(g =>
            new SupplierStatementTotalDto(g.Key, g.Count(), g.Sum(l => l.Charge), g.Sum(l => l.Credit))).ToList();

        // The business date for today, taken from the clock, is used for the statement date, the
        // open items and the bill detail.
        var today = clock.BusinessDate(clock.UtcNow);
        // 2000 is credit-normal, so its balance is turned around to read as what is owed.
        var myClaims = -await ledger.PartyBalanceAsync("2000", supplierId, ct);
        // Unlike 2000, the 1160 and 1150 balances are passed on with the sign the ledger returns.
        var advance = await ledger.PartyBalanceAsync("1160", supplierId, ct);
        var account1150Balance = await ledger.PartyBalanceAsync("1150", supplierId, ct);

        // Only charges still carrying an amount due are listed as open items.
        var openItemDtos = charges
            .Where(c => c.Due > 0)
            .Select(c => c.ToDto(today)).ToList();

        var lineDetail = await StatementBills.BuildAsync(db, charges, today, from, to, items, ct);

        // The closing balance is the last running value; the charge and credit sums cover only the
        // listed lines, after void reshaping.
        return new SupplierStatementDto(
            supplier.Id, supplier.Name, supplier.ContactPerson, supplier.Phone, supplier.Address, supplier.Ntn,
            from, to, today, opening, lines, lines.Sum(l => l.Charge), lines.Sum(l => l.Credit),
            running, totals, myClaims, advance, account1150Balance, openItemDtos, lineDetail);
    }

    /// <summary>The bills, payments and credit notes the postings came from.</summary>
    private async Task<Details> DetailsAsync(IReadOnlyList<Doc> documents, CancellationToken ct)
    {
        // One distinct id list is matched against all three tables; an id found in none of them
        // gets no entry anywhere.
        var ids = documents.Select(d => d.SourceId).Distinct().ToList();

        // Lines holds the receipt's line count, not the lines themselves.
        var receipts = (await db.PurchaseReceipts.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.SupplierInvoiceNo, Lines = p.Lines.Count, p.PaidAmount,
                    p.PaidWith, p.Status, p.VoidedAtUtc, p.VoidedByName, p.VoidReason, p.BusinessDate })
                .ToListAsync(ct))
            .ToDictionary(p => p.Id, p => (p.SupplierInvoiceNo, p.Lines, p.PaidAmount, p.PaidWith,
                p.Status, p.VoidedAtUtc, p.VoidedByName, p.VoidReason, p.BusinessDate));

        // Payments, advances and advance refunds are all looked up in this one table.
        var payments = (await db.PartyPayments.AsNoTracking().Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.Tender, p.Reference }).ToListAsync(ct))
            .ToDictionary(p => p.Id, p => (p.Tender, p.Reference));

        // This is an inner join, so a credit note whose return is not found gets no entry.
        var credits = (await db.SupplierCreditNotes.AsNoTracking().Where(n => ids.Contains(n.Id))
                .Join(db.SupplierReturns.AsNoTracking(), n => n.ReturnId, r => r.Id,
                    (n, r) => new { n.Id, n.SupplierReference, r.Number })
                .ToListAsync(ct))
            .ToDictionary(n => n.Id, n => (n.SupplierReference, n.Number));

        return new Details(receipts, payments, credits);
    }

    /// <summary>Narrates one posting in supplier words. The fourth element marks a bill that has
    /// since been voided.</summary>
    private static (string Kind, string Text, string? Reference, bool BillVoided) Describe(
        Doc d, Details x)
    {
        switch (d.SourceType)
        {
            case "purchase":
            {
                // A bill id missing from the lookup yields the default tuple, so the text would
                // read "Bill, 0 items" with no reference.
                var p = x.Bills.GetValueOrDefault(d.SourceId);
                var notes = new List<string> { $"Bill, {p.Lines} {(p.Lines == 1 ? "item" : "items")}" };
                // Money counts as paid with the bill only when a tender is set and is not Advance;
                // the amount is the entry's net credit.
                var paid = p.PaidWith is not (null or Tender.Advance) ? d.Credit : 0m;
                if (paid > 0) notes.Add($"{Rs(paid)} paid with it ({TenderWords(p.PaidWith!.Value)})");
                if (d.FromAdvance > 0) notes.Add($"{Rs(d.FromAdvance)} from the advance");
                // The voided flag reads the bill's current status, so the original bill row is
                // marked even when its void posting falls outside the window.
                var voided = p.Status == DocumentStatus.Voided;
                if (voided) notes.Add($"voided by {p.VoidedByName}");
                return ("bill", string.Join("; ", notes),
                    p.SupplierInvoiceNo != null ? "their bill " + p.SupplierInvoiceNo : null, voided);
            }
            case "purchase_void":
            {
                var p = x.Bills.GetValueOrDefault(d.SourceId);
                // A void dated the same day as the bill omits the bill date; otherwise the bill
                // date is shown as dd-MM-yyyy.
                var text = d.Date == p.BusinessDate
                    ? $"Bill voided the same day: {p.VoidReason}"
                    : $"Bill of {p.BusinessDate:dd-MM-yyyy} voided: {p.VoidReason}";
                return ("bill_voided", text, null, false);
            }
            case "purchase_supplier_change":
                // Person-free (contract §19): the memo — "Bill moved from X to Y (...)" — already
                // names both suppliers; there is no single counter-party to point to.
                return ("other", d.Memo, null, false);
            case "supplier_payment":
            {
                var p = x.Payments.GetValueOrDefault(d.SourceId);
                // The payment's own reference becomes the row reference; this holds for advances
                // and refunds too.
                return ("payment", $"Payment ({TenderWords(p.Tender)})", p.Reference, false);
            }
            case "supplier_advance":
            {
                var p = x.Payments.GetValueOrDefault(d.SourceId);
                return ("advance_paid", $"Advance paid ahead of goods ({TenderWords(p.Tender)})", p.Reference, false);
            }
            case "supplier_advance_refund":
            {
                var p = x.Payments.GetValueOrDefault(d.SourceId);
                return ("advance_returned", $"Advance paid back by the supplier ({TenderWords(p.Tender)})",
                    p.Reference, false);
            }
            case "supplier_credit":
            {
                var n = x.Credits.GetValueOrDefault(d.SourceId);
                // Number here is the supplier return's number, not the credit note's.
                return ("credit_note", $"Credit note for the goods sent back on {n.Number}", n.SupplierReference, false);
            }
            // These two kinds are not in Kinds.
            case "purchase_later_charge":
                return ("later_charge", d.Memo, null, false);
            case "purchase_later_charge_void":
                return ("later_charge_voided", d.Memo, null, false);
            // Opening balances are worded by the entry memo alone.
            case "party_opening":
                return ("opening_balance", d.Memo, null, false);
            default:
                return ("other", d.Memo, null, false);
        }
    }

    /// <summary>
    /// Invariant culture keeps the separators fixed: 12345.5 becomes "Rs 12,345.50".
    /// </summary>
    private static string Rs(decimal amount) => "Rs " + amount.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Any tender not listed here is worded "on account".
    /// </summary>
    private static string TenderWords(Tender tender) => tender switch
    {
        Tender.Cash => "cash", Tender.Card => "card", Tender.BankTransfer => "bank",
        Tender.EasyPaisa => "EasyPaisa", Tender.JazzCash => "JazzCash",
        Tender.Advance => "advance", _ => "on account",
    };

    /// <summary>
    /// Date holds the entry's business date and Number its source number; Charge and Credit are
    /// already netted per entry.
    /// </summary>
    private sealed record Doc(Guid EntryId, DateOnly Date, DateTime PostedAtUtc, string SourceType,
        Guid SourceId, string Number, string Memo, decimal Charge, decimal Credit, decimal FromAdvance);

    /// <summary>
    /// Lookups from source id to the fields Describe needs, one dictionary per kind of source
    /// document.
    /// </summary>
    private sealed record Details(
        Dictionary<Guid, (string? SupplierInvoiceNo, int Lines, decimal PaidAmount, Tender? PaidWith,
            DocumentStatus Status, DateTime? VoidedAtUtc, string? VoidedByName, string? VoidReason,
            DateOnly BusinessDate)> Bills,
        Dictionary<Guid, (Tender Tender, string? Reference)> Payments,
        Dictionary<Guid, (string? SupplierReference, string Number)> Credits);
}
