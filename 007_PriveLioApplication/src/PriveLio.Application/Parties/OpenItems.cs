using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>
/// The open-item engine. Outstanding is a query: the control account's
/// journal lines for that party, with each credit settling first the
/// charges chosen for it in `payment_allocations`, then the oldest charges.
/// A voided charge drops out together with its reversing entry.
/// </summary>
public static class OpenItems
{
    public const string PaidWithBill = "paid_with_bill";
    public const string SupplierChangeSource = "purchase_supplier_change";

    /// <summary>
    /// The charges of one party, each with the settlements attached to it.
    /// Postings group by `(source_type, source_id)` and are walked oldest
    /// first; a credit inside a charge's own group is paid with the bill,
    /// a credit with chosen allocations goes to those charges, and what is
    /// left settles open charges in posting order.
    /// </summary>
    public static IReadOnlyList<Charge> Allocate(IEnumerable<Posting> postings, IEnumerable<Chosen>? chosen = null)
    {
        var charges = new List<Charge>();
        var credits = new List<(Posting Posting, decimal Left)>();
        var all = postings.ToList();
        var picksByPayment = (chosen ?? Array.Empty<Chosen>())
            .GroupBy(c => c.PaymentId)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.LineNo).ToList());

        var voided = all
            .Where(p => p.SourceType is "sale_void" or "purchase_void"
                or "purchase_later_charge_void" or "late_payment_charge_void")
            .Select(p => (Voided(p.SourceType), p.SourceId))
            .ToHashSet();

        var groups = all
            .Where(p => !IsVoidable(p.SourceType) || !voided.Contains((Voided(p.SourceType), p.SourceId)))
            .GroupBy(p => (p.SourceType, p.SourceId))
            .OrderBy(g => g.Min(p => p.PostedAtUtc))
            .ThenBy(g => g.Key.SourceId);

        foreach (var group in groups)
        {
            var first = group.OrderBy(p => p.PostedAtUtc).First();
            var charged = group.Where(p => p.Amount > 0).Sum(p => p.Amount);
            var credit = -group.Where(p => p.Amount < 0).Sum(p => p.Amount);

            if (charged > 0)
            {
                var charge = new Charge(first, charged);
                var paidWithBill = Math.Min(charged, credit);
                if (paidWithBill > 0)
                {
                    charge.Settlements.Add(new SettlementDto(
                        PaidWithBill, first.SourceId, first.Number, first.Date, paidWithBill, false));
                    credit -= paidWithBill;
                }
                charges.Add(charge);
            }

            if (credit > 0 && picksByPayment.TryGetValue(first.SourceId, out var picks))
            {
                foreach (var pick in picks)
                {
                    var target = charges.FirstOrDefault(c =>
                        c.SourceType == pick.SourceType && c.SourceId == pick.SourceId && c.Due > 0);
                    var take = target is null ? 0m : Math.Min(Math.Min(pick.Amount, target.Due), credit);
                    if (take > 0)
                    {
                        target!.Settlements.Add(new SettlementDto(
                            first.SourceType, first.SourceId, first.Number, first.Date, take, true));
                        credit -= take;
                    }
                }
            }

            if (credit > 0)
                credits.Add((first, credit));

            foreach (var charge in charges.Where(c => c.Due > 0))
            {
                while (charge.Due > 0 && credits.Count > 0)
                {
                    var (source, left) = credits[0];
                    var take = Math.Min(left, charge.Due);
                    charge.Settlements.Add(new SettlementDto(
                        source.SourceType, source.SourceId, source.Number, source.Date, take, false));
                    if (left == take)
                        credits.RemoveAt(0);
                    else
                        credits[0] = (source, left - take);
                }
                if (credits.Count == 0)
                    break;
            }
        }

        return charges;
    }

    private static bool IsVoidable(string sourceType) => sourceType is
        "sale" or "sale_void" or "purchase" or "purchase_void"
        or "purchase_later_charge" or "purchase_later_charge_void"
        or "late_payment_charge" or "late_payment_charge_void";

    /// <summary>
    /// A void carries the source of what it voided (`sale_void` voids a
    /// `sale`), so both journal rows map onto one key named after the
    /// original's source.
    /// </summary>
    private static string Voided(string sourceType) => sourceType switch
    {
        "sale" or "sale_void" => "sale",
        "purchase" or "purchase_void" => "purchase",
        // A Later charge and its reversal.
        "purchase_later_charge" or "purchase_later_charge_void" => "purchase_later_charge",
        // A Late Payment fee and its reversal.
        "late_payment_charge" or "late_payment_charge_void" => "late_payment_charge",
        _ => "purchase",
    };

    /// <summary>
    /// The settlements of the given charges, regrouped by the settling
    /// source (`source_type` + `source_id`), each naming the charge it
    /// settled.
    /// </summary>
    public static IReadOnlyDictionary<(string SourceType, Guid Id), List<SettlementDto>> SettledBy(
        IEnumerable<Charge> charges) =>
        charges
            .SelectMany(c => c.Settlements
                .Where(s => s.SourceId is not null)
                .Select(s => (
                    Key: (s.SourceType, s.SourceId!.Value),
                    Settlement: new SettlementDto(c.SourceType, c.SourceId, c.Number, c.Date, s.Amount, s.Chosen))))
            .GroupBy(x => x.Key)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Settlement).ToList());

    /// <summary>The charges of one party.</summary>
    public static Task<IReadOnlyList<Charge>> ChargesAsync(
        IStoreDb db, Guid tenantId, PartyType type, Guid partyId, CancellationToken ct) =>
        AllChargesAsync(db, tenantId, type, partyId, ct);

    /// <summary>
    /// The charges of one party, or of every party of the type, allocated
    /// per party from the posted journal. `asOf` keeps only postings dated
    /// on or before it.
    /// </summary>
    public static async Task<IReadOnlyList<Charge>> AllChargesAsync(
        IStoreDb db, Guid tenantId, PartyType type, Guid? partyId, CancellationToken ct,
        DateOnly? asOf = null)
    {
        var postings = await PostingsAsync(db, tenantId, type, partyId, ct);
        var chosen = await ChosenAsync(db, tenantId, type, partyId, ct);
        return postings
            .Where(p => asOf is null || p.Date <= asOf)
            .GroupBy(p => p.PartyId)
            .SelectMany(g => Allocate(g, chosen))
            .ToList();
    }

    /// <summary>
    /// The party's rows on its control account, signed so that a charge is
    /// positive. For suppliers, a bill moved by a supplier change is read
    /// from the bill itself: its journal rows are replaced by its current
    /// total (and what was paid with it) at its current supplier.
    /// </summary>
    public static async Task<IReadOnlyList<Posting>> PostingsAsync(
        IStoreDb db, Guid tenantId, PartyType type, Guid? partyId, CancellationToken ct)
    {
        var account = type == PartyType.Customer ? "1100" : "2000";
        // A customer balance rises with debits (a charge, `Amount > 0`);
        // a supplier balance rises with credits, so its rows are inverted to
        // stay equally positive.
        var sign = type == PartyType.Customer ? 1m : -1m;
        var lines = db.JournalLines.AsNoTracking()
            .Where(l => l.AccountCode == account && l.PartyId != null);
        if (partyId is { } id)
            lines = lines.Where(l => l.PartyId == id);
        var rows = await lines
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == tenantId),
                l => l.EntryId, e => e.Id,
                (l, e) => new {
                PartyId = l.PartyId!.Value,
                e.SourceType,
                e.SourceId,
                e.SourceNumber,
                e.BusinessDate,
                e.PostedAtUtc,
                l.Debit,
                l.Credit,
            })
            .ToListAsync(ct);

        var postings = rows
            .Select(r => new Posting(r.PartyId, r.SourceType, r.SourceId, r.SourceNumber,
                r.BusinessDate, r.PostedAtUtc, sign * (r.Debit - r.Credit)))
            .ToList();

        if (type != PartyType.Supplier || !postings.Any(p => p.SourceType == SupplierChangeSource))
            return postings;

        var moved = postings.Where(p => p.SourceType == SupplierChangeSource)
            .Select(p => p.SourceId)
            .ToHashSet();
        var bills = await db.PurchaseReceipts.AsNoTracking()
            .Where(p => moved.Contains(p.Id))
            .Select(p => new { p.Id, p.SupplierId, p.Number, p.BusinessDate, p.PostedAtUtc, p.Total, p.PaidAmount })
            .ToListAsync(ct);
        postings.RemoveAll(p => moved.Contains(p.SourceId)
                                && (p.SourceType == "purchase" || p.SourceType == SupplierChangeSource));
        foreach (var bill in bills.Where(b => partyId is null || b.SupplierId == partyId))
        {
            postings.Add(new Posting(bill.SupplierId, "purchase", bill.Id, bill.Number,
                bill.BusinessDate, bill.PostedAtUtc, bill.Total));
            if (bill.PaidAmount > 0)
                postings.Add(new Posting(bill.SupplierId, "purchase", bill.Id, bill.Number,
                    bill.BusinessDate, bill.PostedAtUtc, -bill.PaidAmount));
        }
        return postings;
    }

    /// <summary>
    /// The settlements chosen against charges at a party, as
    /// `PaymentAllocation` rows.
    /// </summary>
    public static async Task<IReadOnlyList<Chosen>> ChosenAsync(
        IStoreDb db, Guid tenantId, PartyType type, Guid? partyId, CancellationToken ct)
    {
        var allocations = db.PaymentAllocations.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.PartyType == type);
        if (partyId is { } id)
            allocations = allocations.Where(a => a.PartyId == id);
        return (await allocations.ToListAsync(ct))
            .Select(a => new Chosen(a.PaymentId, a.SourceType, a.SourceId, a.Amount, a.LineNo))
            .ToList();
    }

    /// <param name="PartyId">The customer or supplier the money moves for.</param>
    /// <param name="SourceType">The journal entry's source type.</param>
    /// <param name="SourceId">The entry's source row (a bill, a payment).</param>
    /// <param name="Number">The source row's human number, for display.</param>
    /// <param name="Date">The entry's business date.</param>
    /// <param name="PostedAtUtc">Used to order charges oldest first.</param>
    /// <param name="Amount">Positive charge or negative settlement (unclamped).</param>
    public sealed record Posting(
        Guid PartyId, string SourceType, Guid SourceId, string Number,
        DateOnly Date, DateTime PostedAtUtc, decimal Amount);

    /// <param name="PaymentId">The payment (`payments.id`) that produced it.</param>
    /// <param name="SourceType">The source type of the charge it settles.</param>
    /// <param name="SourceId">The chosen charge's `source_id`.</param>
    /// <param name="Amount">How much of that payment went to that charge.</param>
    /// <param name="LineNo">Orders a payment's allocations.</param>
    public sealed record Chosen(Guid PaymentId, string SourceType, Guid SourceId, decimal Amount, int LineNo = 0);

    /// <summary>
    /// One open charge with the settlements allocated to it.
    /// </summary>
    public sealed class Charge
    {
        public Charge(Posting first, decimal amount)
        {
            PartyId = first.PartyId;
            SourceType = first.SourceType;
            SourceId = first.SourceId;
            Number = first.Number;
            Date = first.Date;
            PostedAtUtc = first.PostedAtUtc;
            Amount = amount;
            Settlements = [];
        }

        /// <summary>Party id — `OpenItemDto`/`StatementBillDto` carry no party id.</summary>
        public Guid PartyId { get; }
        public string SourceType { get; }
        public Guid SourceId { get; }
        public string Number { get; }
        public DateOnly Date { get; }
        public DateTime PostedAtUtc { get; }
        public decimal Amount { get; }

        public decimal Settled => Settlements.Sum(s => s.Amount);
        public decimal Due => Amount - Settled;

        /// <summary>
        /// Every settlement allocated to this charge, in allocation order.
        /// `ToBill` carries them; `ToDto` does not.
        /// </summary>
        public List<SettlementDto> Settlements { get; }

        public OpenItemDto ToDto(DateOnly today) => new(
            SourceType, SourceId, Number, Date, Amount, Settled, Due,
            today.DayNumber - Date.DayNumber);

        public StatementBillDto ToBill(DateOnly today) => new(
            SourceType, SourceId, Number, Date, Amount, Settled, Due,
            today.DayNumber - Date.DayNumber, [.. Settlements]);
    }
}
