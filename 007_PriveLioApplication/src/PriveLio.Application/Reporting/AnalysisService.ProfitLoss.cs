/*
 * Builds a profit-and-loss statement from journal lines whose entries belong to the actor's tenant
 * and fall in the inclusive date range. The lines and the tenant's accounts are loaded once, and
 * all debit and credit sums are then computed in memory. Fixed codes 4000, 4100, 5000 and 5050
 * give gross sales and gross profit. Every other Income or Expense account becomes its own line
 * and feeds net profit. A static helper nets account 5050 per business date.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

public sealed partial class AnalysisService
{
    /// <summary>Profit &amp; loss over a date range, straight out of the ledger: sales (4000) and promotions (4100)
    /// give gross sales, less direct costs (5000 + 5050) gross profit; other income and expenses then give net profit.</summary>
    public async Task<ProfitLossDto> ProfitLossAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        // The range includes both ends, so from == to covers a single day; the error is keyed on
        // the "to" field.
        if (to < from) throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["to"] = "The end date is before the start date." });
        // The join drops lines whose entry is outside the tenant or the range, and the whole
        // result is materialised so the local sums run without further queries.
        var lines = await db.JournalLines.AsNoTracking()
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == actor.TenantId && e.BusinessDate >= from && e.BusinessDate <= to),
                l => l.EntryId, e => e.Id, (l, e) => new { l.AccountCode, l.Debit, l.Credit })
            .ToListAsync(ct);
        var accounts = await db.Accounts.AsNoTracking().Where(a => a.TenantId == actor.TenantId).ToListAsync(ct);

        decimal credit(string code) => lines.Where(l => l.AccountCode == code).Sum(l => l.Credit);
        decimal debit(string code) => lines.Where(l => l.AccountCode == code).Sum(l => l.Debit);

        // Sales is credit-normal: credits of 1,000 and debits of 50 on 4000 give 950.
        decimal revenue        =  credit("4000") - debit("4000");
        // Promotions are debit-normal, so a positive value reduces gross: 950 - 100 = 850.
        decimal promoRevenue   =  debit("4100") - credit("4100");
        decimal gross          = revenue - promoRevenue;
        decimal directCosts    = debit("5000") - credit("5000") + debit("5050") - credit("5050");
        decimal grossProfit    = gross - directCosts;

        // The fixed income codes are excluded so they are not counted twice; accounts netting to
        // zero are dropped and the rest are ordered by code.
        List<AmountLineDto> otherIncome = accounts.Where(a => a.Type == AccountType.Income && a.Code != "4000" && a.Code != "4100")
            .OrderBy(a => a.Code).Select(creditSide).Where(x => x.Amount != 0).ToList();
        decimal otherIncomeTotal = otherIncome.Sum(e => e.Amount);

        List<AmountLineDto> expenses = accounts.Where(a => a.Type == AccountType.Expense && a.Code != "5000" && a.Code != "5050")
            .OrderBy(a => a.Code).Select(debitSide).Where(x => x.Amount != 0).ToList();
        decimal expenseTotal = expenses.Sum(e => e.Amount);
        decimal netProfit = grossProfit + otherIncomeTotal - expenseTotal;

        // The margin is null when gross is zero, which avoids dividing by zero; grossProfit 340
        // over gross 850 gives 40.00.
        decimal? grossMargin = gross == 0 ? null : Math.Round(grossProfit / gross * 100m, 2, MidpointRounding.AwayFromZero);
        return new ProfitLossDto(from, to, revenue, promoRevenue, gross, directCosts, grossProfit, grossMargin,
            expenses, expenseTotal, netProfit, otherIncome, otherIncomeTotal);

        // Local functions declared after the return are still in scope above; creditSide nets
        // credit minus debit, debitSide debit minus credit.
        AmountLineDto creditSide(Account a) => new(a.Code, a.Name, credit(a.Code) - lines.Where(l => l.AccountCode == a.Code).Sum(l => l.Debit));
        AmountLineDto debitSide(Account a) => new(a.Code, a.Name, lines.Where(l => l.AccountCode == a.Code).Sum(l => l.Debit) - credit(a.Code));
    }

    /// <summary>Cost of goods sold (account 5050, debit less credit) per business date, straight out of the ledger.</summary>
    public static async Task<Dictionary<DateOnly, decimal>> LaterChargesToCostOfSalesAsync(IStoreDb db, Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var rows = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountCode == "5050")
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == tenantId && e.BusinessDate >= from && e.BusinessDate <= to),
                l => l.EntryId, e => e.Id, (l, e) => new { e.BusinessDate, l.Debit, l.Credit })
            .ToListAsync(ct);
        // Dates with no 5050 lines are absent from the dictionary rather than mapped to zero.
        return rows.GroupBy(x => x.BusinessDate)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Debit - x.Credit));
    }
}
