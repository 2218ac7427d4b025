using System.Globalization;
using PriveLio.Contracts.V1;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>The accountant's paper, each one written the way an accountant reads it: the trial
/// balance as a debit and a credit column, the balance sheet as what the shop owns, what it owes
/// and the owner's share, the day book on its own, and the cash book laid out like a register
/// page: every money account the shop owns with today's balance in it, the drawer counts under
/// them, and an account's book below, so the whole summary reads from this one sheet. Pure:
/// nothing here draws a head, names the shop or logs anything.</summary>
public static class AccountDocs
{
    private static string Rs(decimal amount) => "Rs " + Fmt.Money(amount);

    private static string Date(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    private static ReportColumn Text(string header, float width = 1f) => new(header, ColumnKind.Text, width);

    private static ReportColumn Money(string header) => new(header, ColumnKind.Money);

    private static ReportColumn When(string header = "Date") => new(header, ColumnKind.Date);

    /// <summary>A zero figure printed as a blank cell: on a ledger every row carries every column,
    /// and "Cr 0.00" is noise, not information.</summary>
    private static decimal? Nonzero(decimal v) => v == 0 ? null : v;

    /// <summary>A type is shown the way it is laid out, "Asset" not "asset", so the sheet, the
    /// tree and the detail all read the same way.</summary>
    public static string TypeWord(string type) => type.Length == 0
        ? type : char.ToUpperInvariant(type[0]) + type[1..];

    /// <summary>The same, in the language the sheet is printed in.</summary>
    public static string TypeWord(string type, DocumentWords w) => type.ToLowerInvariant() switch
    {
        "asset" => w[ReportText.Asset],
        "liability" => w[ReportText.Liability],
        "equity" => w[ReportText.Equity],
        "income" => w[ReportText.Income],
        "expense" => w[ReportText.ExpenseType],
        _ => TypeWord(type)
    };

    /// <summary>An account's name, written the way a chart reads: a child set in from its group, so
    /// the document shows the tree without printing a single level column.</summary>
    public static string Named(string name, string parentCode) => parentCode is null ? name : "   " + name;

    /// <summary>An account's balance, the way a register prints it: Dr for a debit, Cr for a credit.</summary>
    public static string DrCr(decimal debitLessCredit) => debitLessCredit > 0
        ? Fmt.Money(debitLessCredit) + " Dr"
        : debitLessCredit < 0 ? Fmt.Money(-debitLessCredit) + " Cr" : "0.00";

    /// <summary>The cash book in its real shape: every money account with today's balance in each
    /// and the total of them at the foot, then every drawer's count, then, when one is given, the
    /// account's book, one line per entry, so the whole summary is on this one sheet.</summary>
    public static ReportDocument CashBook(ChartOfAccountsDto chart, AccountLedgerDto? ledger,
        IReadOnlyList<LedgerLineDto> lines, bool partial, DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;

        // One row per money account, each at today's balance, and the total of them at the foot.
        List<AccountBalanceDto> money = chart.Accounts.Where(a => a.IsMoney).ToList();
        var facts = money.Select(a => new ReportFact(a.Name, Rs(a.Balance))).ToList();
        facts.Add(new ReportFact(w[ReportText.AllMoney], Rs(money.Sum(a => a.Balance))));

        var tables = new List<ReportTable>
        {
            // Every money account and what it holds today.
            new(w.Phrase(ReportText.BalancesOn, Date(chart.AsOf)),
                new[] { Text(w[ReportText.Code], 0.6f), Text(w[ReceiptText.Account], 2), Money(w[DocumentText.Balance]) },
                money.Select(a => (IReadOnlyList<object?>)new object?[] { a.Code, Named(a.Name, a.ParentCode), a.Balance }).ToList(),
                new object?[] { w[DocumentText.TotalRow], null, money.Sum(a => a.Balance) })
        };
        if (chart.Drawers.Count > 0)
            tables.Add(new(w[ReportText.CashInHandByCounter],
                new[] { Text(w[ReportText.Counter], 0.6f), Text(w[ReportText.Name], 2), Money(w[ReceiptText.Cash]) },
                chart.Drawers.Select(d => (IReadOnlyList<object?>)new object?[] { d.Code, d.Name, d.Balance }).ToList(),
                new object?[] { w[DocumentText.TotalRow], null, chart.Drawers.Sum(d => d.Balance) }));
        if (ledger is not null)
            tables.Add(LedgerTable(ledger, lines, w));

        return new ReportDocument(w[ReportText.CashBook],
            ledger is null ? w.Phrase(ReportText.On, Date(chart.AsOf)) : $"{ledger.Code} {ledger.Name} · {w.Range(ledger.From, ledger.To)}",
            facts, tables, Note(partial, w.Sentence(ReportText.CashBookNote), w), Words: ReportDocs.Keep(w));
    }

    public static ReportDocument Ledger(AccountLedgerDto ledger, IReadOnlyList<LedgerLineDto> lines, bool partial,
        DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;

        return new ReportDocument(w.Phrase(ReportText.Ledger, ledger.Code + " " + ledger.Name), w.Range(ledger.From, ledger.To),
            new[]
            {
                new ReportFact(w[DocumentText.BalanceBefore], Rs(ledger.OpeningBalance)),
                new ReportFact(w[ReportText.Debits], Rs(ledger.TotalDebit)),
                new ReportFact(w[ReportText.Credits], Rs(ledger.TotalCredit)),
                new ReportFact(w[ReportText.BalanceAfter], Rs(ledger.ClosingBalance))
            },
            new[] { LedgerTable(ledger, lines, w) },
            Note(partial, w.Phrase(ReportText.AccountSideNote, TypeWord(ledger.Type, w)), w),
            Words: ReportDocs.Keep(w));
    }

    /// <summary>The account's own page: its book with a running balance, the opening balance as the
    /// first row so the balance column reads from the first line, and the totals at the foot. Built
    /// once so the cash book and the single account print the same page.</summary>
    private static ReportTable LedgerTable(AccountLedgerDto ledger, IReadOnlyList<LedgerLineDto> lines, DocumentWords w)
    {
        var title = $"{ledger.Code} {ledger.Name}";
        var columns = new[]
        {
            When(w[ReceiptText.Date]), Text(w[ReportText.Entry], 1.1f), Text(w[DocumentText.Document], 1.2f),
            Text(w[DocumentText.Details], 2.2f), Money(w[ReportText.Debit]), Money(w[ReportText.Credit]), Money(w[DocumentText.Balance])
        };
        var rows = new List<IReadOnlyList<object?>> { new object?[] { ledger.From, null, null, w[DocumentText.BalanceBefore], null, null, ledger.OpeningBalance } };
        rows.AddRange(lines.Select(l => (IReadOnlyList<object?>)new object?[]
        {
            l.Date, l.EntryNumber, l.SourceNumber, l.Party is null ? l.Memo : l.Memo + " · " + l.Party,
            Nonzero(l.Debit), Nonzero(l.Credit), l.Balance
        }));
        return new ReportTable(title, columns, rows, new object?[] { w[DocumentText.TotalRow], null, null, null, ledger.TotalDebit, ledger.TotalCredit, ledger.ClosingBalance });
    }

    /// <summary>The journal, one row per line of every entry. When fewer entries are given than the
    /// full count, the note says so; the number argument is the full count.</summary>
    public static ReportDocument DayBook(IReadOnlyList<JournalEntryDto> entries, DateOnly? from, DateOnly? to, int total, DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;

        var rows = entries.SelectMany(e => e.Lines.Select((l, i) => (IReadOnlyList<object?>)new object?[]
        {
            i == 0 ? e.BusinessDate : null, i == 0 ? e.Number : null, i == 0 ? e.SourceNumber : null,
            l.AccountCode + " " + l.AccountName + (l.Party is null ? string.Empty : " · " + l.Party),
            Nonzero(l.Debit), Nonzero(l.Credit)
        })).ToList();
        var debit = entries.SelectMany(e => e.Lines).Sum(l => l.Debit);
        var credit = entries.SelectMany(e => e.Lines).Sum(l => l.Credit);
        return new ReportDocument(w[ReportText.DayBook], w.Range(from, to),
            new[] { new ReportFact(w[ReportText.Entries], total.ToString("#,0", CultureInfo.InvariantCulture)) },
            new[]
            {
                new ReportTable(null,
                    new[] { When(w[ReceiptText.Date]), Text(w[ReportText.Entry], 1.1f), Text(w[DocumentText.Document], 1.2f), Text(w[ReceiptText.Account], 2.6f),
                        Money(w[ReportText.Debit]), Money(w[ReportText.Credit]) },
                    rows, new object?[] { w[DocumentText.TotalRow], null, null, null, debit, credit })
            }, total > entries.Count ? w.Phrase(ReportText.FirstEntriesNote, entries.Count.ToString("#,0", CultureInfo.InvariantCulture), total.ToString("#,0", CultureInfo.InvariantCulture)) : null,
            Words: ReportDocs.Keep(w));
    }

    /// <summary>Debit balances in the debit column and credit balances, as positive figures, in the
    /// credit column. It is a report, so a tied sheet carries no stamp: the facts say whether the
    /// debits and the credits balance.</summary>
    public static ReportDocument TrialBalance(TrialBalanceDto tb, DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;

        var debits = tb.Rows.Where(r => r.Balance > 0).Sum(r => r.Balance);
        var credits = -tb.Rows.Where(r => r.Balance < 0).Sum(r => r.Balance);
        return new ReportDocument(w[ReportText.TrialBalance], w.Phrase(ReportText.On, Date(tb.AsOf)),
            new[] { new ReportFact(w[ReportText.DebitBalances], Rs(debits)), new ReportFact(w[ReportText.CreditBalances], Rs(credits)), new ReportFact(w[ReportText.Balanced], w[tb.IsBalanced ? ReportText.Yes : ReportText.No]) },
            new[]
            {
                new ReportTable(null,
                    new[] { Text(w[ReportText.Code], 0.6f), Text(w[ReceiptText.Account], 2.4f), Text(w[ReportText.Type], 1f), Money(w[ReportText.Debit]), Money(w[ReportText.Credit]) },
                    tb.Rows.Select(r => (IReadOnlyList<object?>)new object?[]
                    {
                        r.Code, Named(r.Name, r.ParentCode), TypeWord(r.Type, w), r.Balance > 0 ? r.Balance : null, r.Balance < 0 ? -r.Balance : null
                    }).ToList(),
                    new object?[] { w[DocumentText.TotalRow], null, null, debits, credits })
            }, Words: ReportDocs.Keep(w));
    }

    /// <summary>What the shop owns, what it owes to others and the owner's share, each a table of its
    /// own with its total. Profit to date is a line of the owner's share, so the section and its
    /// total agree. The note says whether the two sides agree or how far they stand apart.</summary>
    public static ReportDocument BalanceSheet(BalanceSheetDto b, DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;

        static IReadOnlyList<object?> Cue(BalanceSheetLineDto l) => new object?[] { l.Code, Named(l.Name, l.ParentCode), l.Amount };
        var columns = new[] { Text(w[ReportText.Code], 0.6f), Text(w[ReceiptText.Account], 2.4f), Money(w[DocumentText.Amount]) };
        return new ReportDocument(w[ReportText.BalanceSheet], w.Phrase(ReportText.On, Date(b.AsOf)),
            new[]
            {
                new ReportFact(w[ReportText.TheShopOwns], Rs(b.TotalAssets)),
                new ReportFact(w[ReportText.OwedToOthers], Rs(b.TotalLiabilities)),
                new ReportFact(w[ReportText.OwnersShare], Rs(b.TotalEquity))
            },
            new[]
            {
                new ReportTable(w[ReportText.WhatTheShopOwns], columns, b.Assets.Select(Cue).ToList(), new object?[] { w[DocumentText.TotalRow], null,    b.TotalAssets }),
                new ReportTable(w[ReportText.OwedToOthers], columns, b.Liabilities.Select(Cue).ToList(), new object?[] { w[DocumentText.TotalRow], null,    b.TotalLiabilities }),
                new ReportTable(w[ReportText.OwnersShare], columns,
                    b.Equity.Select(Cue).Concat(new IReadOnlyList<object?>[] { new object?[] { null, w[ReportText.ProfitToDate], b.ProfitToDate } }).ToList(), new object?[] { w[DocumentText.TotalRow], null,    b.TotalEquity })
            },
            b.IsBalanced ? w.Phrase(ReportText.SidesAgree, Rs(b.TotalLiabilitiesAndEquity)) : w.Phrase(ReportText.SidesDiffer, Rs(b.TotalAssets - b.TotalLiabilitiesAndEquity)), Words: ReportDocs.Keep(w));
    }

    /// <summary>Every bank deposit, bank withdrawal and transfer between accounts in a period, one row
    /// each with its reference, its notes and who ran it.</summary>
    public static ReportDocument MoneyTransfers(IReadOnlyList<CashMovementDto> moves, DateOnly? from, DateOnly? to, DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;

        // A transfer between two other accounts is a fact of its own, shown only when there is one.
        var cashToBank = moves.Where(m => m.Kind == "bank_deposit").Sum(m => m.Amount);
        var cashFromBank = moves.Where(m => m.Kind == "bank_withdrawal").Sum(m => m.Amount);
        var between = moves.Where(m => m.Kind == "money_transfer").Sum(m => m.Amount);
        var facts = new List<ReportFact>
        {
            new(w[ReportText.CashToBank], Rs(cashToBank)),
            new(w[ReportText.CashFromBank], Rs(cashFromBank))
        };
        if (between > 0) facts.Add(new ReportFact(w[ReportText.BetweenAccountsShort], Rs(between)));
        return new ReportDocument(w[ReportText.MoneyTransfers], w.Range(from, to), facts,
            new[]
            {
                new ReportTable(null,
                    new[] { When(w[ReceiptText.Date]), Text(w[ReportText.Number], 1.2f), Text(w[ReportText.Direction], 2f),
                        Text(w[ReportText.Reference], 1f), Text(w[ReportText.Notes], 1.4f), Text(w[ReportText.By], 1f), Money(w[DocumentText.Amount]) },
                    moves.Select(m => (IReadOnlyList<object?>)new object?[]
                    {
                        m.BusinessDate, m.Number, Direction(m, w), m.Reference, m.Notes, m.StaffName, m.Amount
                    }).ToList(), new object?[] { w[DocumentText.TotalRow], null, null, null, null, null, moves.Sum(m => m.Amount) })
            },
            Words: ReportDocs.Keep(w));
    }
    /// <summary>Which direction a money movement went, in the administrator's words, never the kind
    /// code. This overload carries no account names, so it falls back to the kind's words.</summary>
    public static string Direction(string kind) => Direction(kind, DocumentWords.English);

    /// <summary>Which direction a kind was, without the two account names, in the administrator's words.</summary>
    public static string Direction(string kind, DocumentWords w) => kind switch
    {
        "bank_deposit" => w[ReportText.DrawerToBank],
        "bank_withdrawal" => w[ReportText.BankToDrawer],
        "money_transfer" => w[ReportText.BetweenAccountsShort],
        _ => ReportDocs.Words(kind)
    };

    /// <summary>Which accounts the money moved between, in the administrator's words, never the kind
    /// code. A deposit or withdrawal names its money account where one is filed, else the kind's
    /// words; a transfer names both accounts, falling back to the tender and "another account".</summary>
    public static string Direction(CashMovementDto m) => Direction(m, DocumentWords.English);

    public static string Direction(CashMovementDto m, DocumentWords w) => m.Kind switch
    {
        "bank_deposit" => m.MoneyAccount is { } bank ? w.Phrase(ReportText.DrawerTo, bank) : Direction(m.Kind, w),
        "bank_withdrawal" => m.MoneyAccount is { } fromBank ? w.Phrase(ReportText.ToDrawer, fromBank) : Direction(m.Kind, w),
        "money_transfer" => w.Phrase(ReportText.AccountToAccount, [m.MoneyAccount ?? ReportDocs.Tender(m.Tender, w), m.ToMoneyAccount ?? w[ReportText.AnotherAccount]]),
        _ => Direction(m.Kind, w)
    };

    /// <summary>The chart with both sides of every balance: how much every account has been debited,
    /// how much credited, and its balance.</summary>
    public static ReportDocument Chart(ChartOfAccountsDto chart, DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;

        return new ReportDocument(w[ReportText.ChartOfAccounts], w.Phrase(ReportText.BalancesOn, Date(chart.AsOf)),
            new[] { new ReportFact(w[ReportText.Accounts], chart.Accounts.Count.ToString(CultureInfo.InvariantCulture)) },
            new[]
            {
                new ReportTable(null,
                    new[] { Text(w[ReportText.Code], 0.6f), Text(w[ReceiptText.Account], 2.4f), Text(w[ReportText.Type], 1f), Money(w[ReportText.Debits]), Money(w[ReportText.Credits]), Money(w[DocumentText.Balance]) },
                    chart.Accounts.Select(a => (IReadOnlyList<object?>)new object?[]
                    {
                        a.Code, Named(a.Name, a.ParentCode), TypeWord(a.Type, w), a.Debit, a.Credit, a.Balance
                    }).ToList())
            }, w.Sentence(ReportText.ChartNote), Words: ReportDocs.Keep(w));
    }

    /// <summary>The note under a partial list: the page says it holds only the first lines.</summary>
    private static string? Note(bool partial, string? note, DocumentWords w) =>
        partial ? (note is null ? string.Empty : note + " ") + w.Sentence(ReportText.FirstLinesNote) : note;
}
