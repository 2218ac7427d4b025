using PriveLio.Contracts.V1;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

// The Analysis page — the shapes behind the first six tabs.

public sealed partial class AnalysisService(
    IAppDbContext db,
    ClosingService closing,
    InventoryCostPolicy cost,
    StockData stock,
    DayLedger ledger,
    MazoorPayableLedger payable,
    BillAmount bill,
    SupplierStatementService statements)
{
    // ---- Sales: the customer ledger by billing day -----------------------------------

    // Every customer's balance over a day window: the balance carried into the day
    // (Debtors.carried), billed that day, paid that day, which together carry it out
    // (Debtors.carriednext). Marker-only accounts sit at zero across and out.
    public async Task<IReadOnlyList<CustomerBalanceRowDto>> SalesLedger(
        Actor actor,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        Guid.Empty.RequirePermission(actor, BuiltInPermissions.OrdersViewAll);
        Period.Of(from, to);
        var dayStart = await closing.DayStartAsync(ct);
        var locationIds = await db.Locations.Select(l => l.Id).ToListAsync(ct);
        var holds = await db.AccountHolds.Select(h => h.AccountId).ToListAsync(ct);
        var openingByDebtor = (await db.DebtorOpeningEntries.Select(o => o.Target).ToListAsync(ct))
            .ToDictionary(o => o.DebtorId);
        var rows = new List<CustomerBalanceRowDto>();
        foreach (var id in await db.Debtors.Select(d => d.Id).ToListAsync(ct)) {
            var b = await ledger.Balances(actor, id, Marker.DebtorsControl, from, to, ct);
            var opened = openingByDebtor.GetValueOrDefault(id);
            rows.Add(new(
                ActorMap.ToAccount(await db.Debtors.Include(d => d.Records).FirstAsync(d => d.Id == id, ct), holds.Contains(id)),
                b.Carried, b.Debits, b.Credits, b.Carried + b.Debits - b.Credits, b.LastPosted,
                opened is null ? null : new(
                    opened.Grand,
                    Tenders.Cash.In(opened.Tenders),
                    Tenders.Online.In(opened.Tenders),
                    Math.Max(0m, opened.Grand - Tenders.Total(opened.Tenders))),
                Tenders.Cash.In(b.Tenders),
                Tenders.Online.In(b.Tenders),
                Tenders.Amount(Tenders.ByDay(
                    await ledger.DayMoves(actor, id, Marker.DebtorsControl, dayStart, ct))(from)),
                locationIds));
        }
        return [.. rows.OrderBy(r => r.Customer.Name, StringComparer.OrdinalIgnoreCase)];
    }

    // Who is worth chasing. Balance is what the business is owed today; the
    // bucket is how late. A marker-only account (no phone, no record) is
    // reckoned zero — it has no telephony to chase them by.
    public async Task<IReadOnlyList<AgingRowDto>> Aging(Actor actor, DateOnly date, CancellationToken ct)
    {
        Guid.Empty.RequirePermission(actor, BuiltInPermissions.ClosingManage);
        var debtorIds = await db.Debtors.Select(d => d.Id).ToListAsync(ct);
        var rows = new List<AgingRowDto>();
        foreach (var id in debtorIds)
        {
            var entry = (await db.Debtors.Include(d => d.Records).FirstAsync(d => d.Id == id, ct));
            if (!(entry.Phone is not null || entry.Records.Count > 0)) continue;
            var r = await closing.AgedReceivable(actor, id, date, ct);
            rows.Add(new(ActorMap.ToDto(entry),
                r.Current, r.Days31To60, r.Days61To90, r.Over90, r.Total, r.OldestDate));
        }
        return [.. rows.OrderByDescending(r => r.Over90).ThenByDescending(r => r.Total)];
    }

    // Each tier in one place — a line per bill, a running balance, a CSV to
    // take to the debtor. Carried is what anything before from left them owing.
    public async Task<CustomerStatementDto> CustomerStatement(
        Actor actor, Guid debtorId, DateOnly from, DateOnly to, CancellationToken ct)
        => await statements.CustomerStatement(actor, debtorId, from, to, ct);

    // ---- Brand performance -----------------------------------------------------------

    // Per brand: what came in on terms, what sold net of what came back and at
    // what cost, what went back to the supplier, and what is still on the shelf.
    public async Task<IReadOnlyList<BrandPerformanceRowDto>> BrandPerformance(
        Actor actor,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        Guid.Empty.RequirePermission(actor, BuiltInPermissions.OrdersViewAll);
        Period.Of(from, to);
        var brands = await db.Brands.ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        var productBrand = await db.Products.Where(p => p.BrandId != null)
            .Select(p => new { p.Id, p.BrandId })
            .ToDictionaryAsync(p => p.Id, p => brands.GetValueOrDefault(p.BrandId.Value, "?"), ct);
        var units = await stock.BaseUnitByProduct(ct);

        string BrandOf(Guid productId) => productBrand.GetValueOrDefault(productId) ?? "No brand";
        string UnitOf(Guid productId) => units.GetValueOrDefault(productId, string.Empty);

        var received = await db.StockMovements
            .Where(m => m.Reason == StockReasons.ReceivedOnTerms
                && m.MovedAt >= from.ToDateTime(TimeOnly.MinValue)
                && m.MovedAt < to.AddDays(1).ToDateTime(TimeOnly.MinValue))
            .Select(m => new { m.ProductId, m.BaseQty, Net = m.BaseQty * (m.UnitCost ?? 0m) })
            .ToListAsync(ct);
        var sold = await db.StockMovements.Join(db.Sales, m => m.RefId, s => s.Id,
                (m, s) => new { m.ProductId, m.BaseQty, s.Net, s.CreatedAt, Cost = m.UnitCost })
            .Where(x => x.BaseQty > 0 && x.Cost != null
                && x.CreatedAt >= from.ToDateTime(TimeOnly.MinValue)
                && x.CreatedAt < to.AddDays(1).ToDateTime(TimeOnly.MinValue))
            .Select(x => new { x.ProductId, x.BaseQty, x.Net, Cost = x.BaseQty * (decimal)x.Cost! })
            .ToListAsync(ct);
        // The cost a return books is the cost the line was sold at — take it
        // from the sale itself (salevalue minus current margin), so profit is
        // invariant to whoever edits the product next.
        var returned = await db.StockMovements.Join(db.Refunds, m => m.RefId, r => r.Id,
                (m, r) => new { m.ProductId, m.BaseQty, r.Amount, r.Refund.Sale.Margin, r.CreatedAt })
            .Where(x => x.BaseQty > 0
                && x.CreatedAt >= from.ToDateTime(TimeOnly.MinValue)
                && x.CreatedAt < to.AddDays(1).ToDateTime(TimeOnly.MinValue))
            .Select(x => new { x.ProductId, x.BaseQty, Net = x.Amount, Cost = x.Amount - x.Margin })
            .ToListAsync(ct);
        var sentBack = await db.StockMovements.Join(db.Returns, m => m.RefId, r => r.Id,
                (m, r) => new { m.ProductId, m.BaseQty, r.Amount, r.CreatedAt })
            .Where(x => x.BaseQty > 0
                && x.CreatedAt >= from.ToDateTime(TimeOnly.MinValue)
                && x.CreatedAt < to.AddDays(1).ToDateTime(TimeOnly.MinValue))
            .Select(x => new { x.ProductId, x.BaseQty, ClaimAmount = x.Amount })
            .ToListAsync(ct);
        var onHand = await db.StockBalances.Where(b => b.QtyBase > 0)
            .Select(b => new { b.ProductId, b.QtyBase })
            .ToListAsync(ct);

        var names = received.Select(r => BrandOf(r.ProductId))
            .Concat(sold.Select(s => BrandOf(s.ProductId)))
            .Concat(returned.Select(r => BrandOf(r.ProductId)))
            .Concat(sentBack.Select(s => BrandOf(s.ProductId)))
            .Concat(onHand.Select(o => BrandOf(o.ProductId)))
            .Distinct();

        return [.. names.Select(name =>
        {
            var brandReceived = UnitQtyDto.Totals(received.Where(r => BrandOf(r.ProductId) == name),
                r => UnitOf(r.ProductId), r => r.BaseQty);
            var brandSold = UnitQtyDto.Totals(
                sold.Where(s => BrandOf(s.ProductId) == name).Select(s => (s.ProductId, s.BaseQty))
                    .Concat(returned.Where(r => BrandOf(r.ProductId) == name).Select(r => (r.ProductId, -r.BaseQty))),
                x => UnitOf(x.ProductId), x => x.BaseQty);
            var netSales = sold.Where(s => BrandOf(s.ProductId) == name).Sum(s => s.Net)
                - returned.Where(r => BrandOf(r.ProductId) == name).Sum(r => r.Net);
            var costOfSales = sold.Where(s => BrandOf(s.ProductId) == name).Sum(s => s.Cost)
                - returned.Where(r => BrandOf(r.ProductId) == name).Sum(r => r.Cost);
            // Sell-through only when everything received and sold counts in one unit.
            var only = brandReceived != null && brandReceived.Count == 1
                && brandSold.All(s => s.UnitCode == brandReceived[0].UnitCode)
                ? brandReceived[0] : null;
            return new BrandPerformanceRowDto(name, brandReceived,
                received.Where(r => BrandOf(r.ProductId) == name).Sum(r => r.Net),
                brandSold, netSales, costOfSales, netSales - costOfSales,
                only is null ? null
                    : Math.Round(brandSold.Sum(s => s.Qty) / only.Qty * 100, 2, MidpointRounding.AwayFromZero),
                UnitQtyDto.Totals(
                    sentBack.Where(s => BrandOf(s.ProductId) == name), s => UnitOf(s.ProductId), s => s.BaseQty),
                sentBack.Where(s => BrandOf(s.ProductId) == name).Sum(s => s.ClaimAmount),
                UnitQtyDto.Totals(
                    onHand.Where(o => BrandOf(o.ProductId) == name),
                    o => UnitOf(o.ProductId), o => o.QtyBase));
        }).OrderByDescending(r => r.NetSales)];
    }

    // ---- Bookkeeping: cash book, journal, trial balance ------------------------------

    // The money's own days, with the bank opening carried from the first of the
    // period: money on the premises (cash, and the post office — transfer-cash is
    // signed out of those accounts, so it nets to zero); the bank as its own section.
    public async Task<CashBookDto> CashBook(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        Guid.Empty.RequirePermission(actor, BuiltInPermissions.ClosingManage);
        Period.Of(from, to);
        var postOffice = await db.Accounts.Where(a => a.Code == Account.PostOffice)
            .Select(a => a.Id).FirstAsync(ct);
        var opening = await db.LedgerLines.Where(l => l.Entry.Date < from
                && (l.AccountId == Account.CashInHand || l.AccountId == postOffice))
            .SumAsync(l => l.Debit - l.Credit, ct);
        var rows = new List<CashBookRowDto>();
        var running = opening;
        await foreach (var day in DayLedger.DaysAsync(
            db.LedgerLines.Where(l => (l.AccountId == Account.CashInHand || l.AccountId == postOffice)
                && l.Entry.Date >= from && l.Entry.Date <= to)
                .Select(l => new { l.Entry.Date, l.Debit, l.Credit, Who = l.Entry.Party.Name }),
            Period.Of(from, to), x => x.Date, x => x.Debit - x.Credit).OrderBy(d => d.Day))
        {
            running += day.Net;
            rows.Add(new(
                day.Day,
                [.. day.Parties.Select(p => new CashPartyDto(p.Key ?? "Manual journal", p.Net))],
                Period.Rows(day.Tenders, t => t.Key.ToString(), t => t.Net),
                day.Net,
                running));
        }
        // amount is the signed legacy total, never price * quantity; a liability row
        // is a withdrawal against payables (paying a role), shown signed too.
        var bank = await BankMovements(from, to, ct);
        return new(opening, rows, [.. Period.Rows(
            bank.Grouped,
            d => d.Key.Debit, d => d.Key.Credit,
            (d, debit, credit) => new CashBankRowDto(d.Day, d.Key.Kind, d.Key.Who, debit - credit),
            (debits, credits) => debits.CompareTo(credits),
            d => d.Day)]);
    }

    // Every line, on whichever day, with its offset — the books' own text.
    public async Task<IReadOnlyList<JournalEntryDto>> Journal(
        Actor actor,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        Guid.Empty.RequirePermission(actor, BuiltInPermissions.ClosingManage);
        Period.Of(from, to);
        var lines = await db.LedgerLines.Where(l => l.Entry.Date >= from && l.Entry.Date <= to)
            .Select(l => new
            {
                l.Entry.Id, l.Entry.Date, l.Entry.Kind, l.Entry.Ref, l.Entry.Party.Name,
                l.Account.Code, l.Debit, l.Credit, l.Entry.CreatedAt,
            })
            .OrderBy(e => e.Date).ThenBy(e => e.CreatedAt)
            .ToListAsync(ct);
        var rows = new List<JournalEntryDto>();
        foreach (var entry in lines.GroupBy(l => l.Id))
        {
            var credit = entry.First(l => l.Credit > 0);
            foreach (var debit in entry.Where(l => l.Debit > 0))
                rows.Add(new(debit.Date, LedgerMap.Kind(debit.Kind),
                    debit.Name,
                    debit.Code, credit.Code, debit.Debit));
        }
        return rows;
    }

    public async Task<TrialBalanceDto> TrialBalance(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        Guid.Empty.RequirePermission(actor, BuiltInPermissions.ClosingManage);
        var period = Period.Of(from, to);
        async Task<TrialBalanceDto> At(DateOnly day)
        {
            var lines = db.LedgerLines.Where(l => l.Entry.Date <= day);
            var grouped = GroupLines(lines, l => l.AccountId);
            var totals = await grouped.ToDictionaryAsync(
                d => d.Key, d => new { d.Owner, d.Debits, d.Credits }, ct);
            var owners = totals.Values.Select(v => v.Owner.GetType()).Distinct().ToHashSet();
            return new(day,
                await TrialRowsForOwners(db.Debtors, totals, owners.Contains(typeof(Domain.Directory.Debtor))),
                await TrialRowsForOwners(db.Mazoors, totals, owners.Contains(typeof(Domain.Directory.Mazoor))),
                await TrialRowsForOwners(db.Suppliers, totals, owners.Contains(typeof(Domain.Directory.Supplier))),
                await TrialRowsForOwners(db.Accounts, totals, owners.Contains(typeof(Account))));
        }

        // Multi-day periods must compare two complete trial balances. Summing each
        // day diff would repeat carried-in balances on every day.
        var before = period.Days == 1 ? await At(period.From.AddDays(-1)) : null;
        var after = period.Days == 1 ? await At(period.To) : null;
        IReadOnlyList<TrialRowDto>?[] diffs = before is null ? [] :
        [
            Shared.ByNameForDay(before.Debtors, after!.Debtors, period.From),
            Shared.ByNameForDay(before.Mazoors, after.Mazoors, period.From),
            Shared.ByNameForDay(before.Suppliers, after.Suppliers, period.From),
            Shared.ByNameForDay(before.Accounts, after.Accounts, period.From),
        ];
        static IReadOnlyList<TrialRowDto> Diff(IReadOnlyList<TrialRowDto>?[] all, int i)
            => [.. all[i] ?? []];
        return new(to, await At(to),
            before is null ? null : Diff(diffs, 0), before is null ? null : Diff(diffs, 1),
            before is null ? null : Diff(diffs, 2), before is null ? null : Diff(diffs, 3));
    }
}
