using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>The accounting page: the chart with live balances, the drawer tiles, the per-account
/// ledger with a party column, and the balance sheet.</summary>
public sealed class AccountsService(IStoreDb db, ILedgerQueries ledger, IClock clock)
{
    /// <summary>The closed money-account codes.</summary>
    public static readonly IReadOnlySet<string> MoneyAccounts = new HashSet<string>
        { "1000", "1010", "1020", "1030", "1031" };

    /// <summary>The chart of accounts with balances, and the cash held per drawer.</summary>
    public async Task<ChartOfAccountsDto> AccountsAsync(
        Actor actor, DateOnly? asOf, CancellationToken ct = default)
    {
        actor.Require("accounting.view");
        var businessDate = asOf ?? clock.BusinessDate(clock.UtcNow);
        var totals = (await ledger.AccountTotalsAsync(actor.TenantId, businessDate, ct))
            .ToDictionary(t => t.Code);
        // Closed codes and personal accounts both.
        var accounts = await db.Accounts.AsNoTracking().Where(a => a.TenantId == actor.TenantId)
            .ToListAsync(ct);
        // Every account is shown, each personal account beneath its group.
        var grouped = Grouped(accounts, _ => true);
        var moneyAccounts = await db.MoneyAccounts.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId).ToListAsync(ct);
        var balances = grouped
            .Select(a => {
                var t = totals.GetValueOrDefault(a.Code);
                var money = moneyAccounts.FirstOrDefault(m => m.AccountCode == a.Code);
                return new AccountBalanceDto(a.Code, a.Name, TypeName(a.Type), a.IsSystem, a.IsActive,
                    MoneyAccountKinds.IsMoneyCode(a.Code), t.Debit, t.Credit,
                    Natural(a.Type, t.Debit, t.Credit), a.ParentCode, money?.Id);
            }).ToList();

        var cash = await ledger.CashByCounterAsync(actor.TenantId, businessDate, ct);
        var counters = await db.Counters.AsNoTracking()
            .Where(c => c.TenantId == actor.TenantId).ToDictionaryAsync(c => c.Id, ct);
        var drawers = cash.Select(c => c.CounterId is { } id && counters.TryGetValue(id, out var counter)
            ? new DrawerCashDto(id, counter.Code, counter.Name, c.Balance)
            : new DrawerCashDto(null, "-", "Not through a drawer", c.Balance))
            // Registered drawers first (the unassigned '-' tile sorts last), then by code.
            .OrderBy(d => !d.CounterId.HasValue)
            .ThenBy(d => d.Code.Length).ThenBy(d => d.Code, StringComparer.Ordinal)
            .ToList();
        return new ChartOfAccountsDto(businessDate, balances, drawers);
    }

    /// <summary>One account's ledger over a date range, a page at a time: each line joined to its
    /// posting entry (number, source, memo) and, where the line has one, its party. The running balance
    /// starts from the opening balance plus the lines on earlier pages.</summary>
    public async Task<AccountLedgerDto> LedgerAsync(
        Actor actor, string code, DateOnly? from, DateOnly? to,
        int page, int pageSize, CancellationToken ct = default)
    {
        actor.Require("accounting.view");
        if (from is { } a && to is { } b && b < a)
            throw new DomainException("validation.failed", "The end date is before the start date.",
                new Dictionary<string, object?> { ["to"] = "The end date is before the start date." });
        var account = await db.Accounts.AsNoTracking()
            .SingleOrDefaultAsync(x => x.TenantId == actor.TenantId && x.Code == code, ct)
            ?? throw new NotFoundException("Account", code);
        pageSize = Math.Clamp(pageSize, 1, 500);
        page = Math.Max(1, page);

        var opening = from is { } f
            ? await ledger.LedgerSumAsync(actor.TenantId, code, null, f.AddDays(-1), null, ct)
            : (0m, 0m);
        var period = await ledger.LedgerSumAsync(actor.TenantId, code, from, to, null, ct);
        var skip = (page - 1) * pageSize;
        var ahead = skip == 0 ? (0m, 0m)
            : await ledger.LedgerSumAsync(actor.TenantId, code, from, to, skip, ct);

        var lines = db.JournalLines.AsNoTracking().Where(l => l.AccountCode == code)
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == actor.TenantId),
                l => l.EntryId, e => e.Id, (l, e) => new { Line = l, Entry = e });
        if (from is { } f2) lines = lines.Where(x => x.Entry.BusinessDate >= f2);
        if (to is { } t2) lines = lines.Where(x => x.Entry.BusinessDate <= t2);
        var total = await lines.CountAsync(ct);
        var rows = await lines
            .OrderBy(x => x.Entry.BusinessDate).ThenBy(x => x.Entry.PostedAtUtc)
            .ThenBy(x => x.Entry.Number).ThenBy(x => x.Line.LineNo)
            .Skip(skip).Take(pageSize).ToListAsync(ct);

        var partyIds = rows.Where(x => x.Line.PartyId.HasValue).Select(x => x.Line.PartyId!.Value).Distinct().ToList();
        var names = await db.Customers.AsNoTracking().Where(c => partyIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name }).ToListAsync(ct);
        var suppliers = await db.Suppliers.AsNoTracking().Where(s => partyIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Name }).ToListAsync(ct);
        var partyName = names.Concat(suppliers).ToDictionary(x => x.Id, x => x.Name);

        var debitNormal = Natural(account.Type, opening.Item1, opening.Item2);
        var balance = debitNormal + Natural(account.Type, ahead.Item1, ahead.Item2);
        var journal = new List<LedgerLineDto>(rows.Count);
        foreach (var x in rows)
        {
            balance += Natural(account.Type, x.Line.Debit, x.Line.Credit);
            journal.Add(new(x.Entry.Id, x.Entry.Number, x.Entry.BusinessDate, x.Entry.PostedAtUtc,
                x.Entry.SourceType, x.Entry.SourceId, x.Entry.SourceNumber, x.Entry.Memo,
                x.Line.PartyId is { } pid ? partyName.GetValueOrDefault(pid) : null,
                x.Line.Debit, x.Line.Credit, balance));
        }
        return new(account.Code, account.Name, TypeName(account.Type), from, to,
            debitNormal, journal, period.Item1, period.Item2,
            debitNormal + Natural(account.Type, period.Item1, period.Item2),
            page, pageSize, total);
    }

    /// <summary>The balance sheet as of a date: asset, liability and equity sections in natural-balance
    /// sign, the net result added to equity, and whether both sides agree.</summary>
    public async Task<BalanceSheetDto> BalanceSheetAsync(
        Actor actor, DateOnly? asOf, CancellationToken ct = default)
    {
        actor.Require("accounting.view");
        var businessDate = asOf ?? clock.BusinessDate(clock.UtcNow);
        var totals = (await ledger.AccountTotalsAsync(actor.TenantId, businessDate, ct))
            .ToDictionary(t => t.Code);
        var accounts = await db.Accounts.AsNoTracking().Where(a => a.TenantId == actor.TenantId)
            .OrderBy(a => a.Code).ToListAsync(ct);
        var assets = Lines(AccountType.Asset);
        var liabilities = Lines(AccountType.Liability);
        var equity = Lines(AccountType.Equity);
        // Revenue less expenses - the net result; it has no row of its own.
        var profit = accounts
            .Where(a => a.Type is AccountType.Income or AccountType.Expense)
            .Sum(a => totals.TryGetValue(a.Code, out var t) ? t.Credit - t.Debit : 0m);
        decimal Sum(List<BalanceSheetLineDto> lines) => lines.Sum(x => x.Amount);
        var totalAssets = Sum(assets);
        var totalLiabilities = Sum(liabilities);
        var totalEquity = Sum(equity) + profit;
        var liabilitiesAndEquity = totalLiabilities + totalEquity;
        return new BalanceSheetDto(businessDate, assets, liabilities, equity,
            profit, totalAssets, totalLiabilities, totalEquity, liabilitiesAndEquity,
            totalAssets == liabilitiesAndEquity);

        List<BalanceSheetLineDto> Lines(AccountType type) =>
            // Only accounts with movement, and the groups above them.
            Grouped(accounts.Where(a => a.Type == type),
                    a => totals.TryGetValue(a.Code, out var t)
                         && (t.Debit != 0 || t.Credit != 0) is true)
                .Select(a => {
                    var t = totals.GetValueOrDefault(a.Code);
                    return new BalanceSheetLineDto(a.Code, a.Name,
                        Natural(type, t.Debit, t.Credit), a.ParentCode);
                }).ToList();
    }

    /// <summary>An amount in the account type's natural-balance sign: debit-positive for assets and
    /// expenses, credit-positive for the rest.</summary>
    public static decimal Natural(AccountType type, decimal debit, decimal credit) =>
        type is AccountType.Asset or AccountType.Expense ? debit - credit : credit - debit;

    public static string TypeName(AccountType type) => type.ToString().ToLowerInvariant();

    /// <summary>The shown accounts plus the groups of any shown child, each child listed beneath its
    /// group.</summary>
    public static List<Account> Grouped(IEnumerable<Account> accounts, Func<Account, bool> shown)
    {
        var all = accounts.ToList();
        var listed = all.Where(shown).ToList();
        var groups = listed.Where(a => a.ParentCode != null).Select(a => a.ParentCode!).ToHashSet();
        return all.Where(a => listed.Contains(a) || groups.Contains(a.Code))
            .OrderBy(a => a.ParentCode ?? a.Code, StringComparer.Ordinal)
            .ThenBy(a => a.ParentCode != null ? 1 : 0)
            .ThenBy(a => a.Code, StringComparer.Ordinal).ToList();
    }
}
