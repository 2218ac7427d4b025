using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>The shop's bank, e-wallet and card-terminal accounts: Settings › Bank &amp; wallet accounts.</summary>
///
/// <remarks>
/// A till money account is a NAMED record (Meezan current, JazzCash Ali) under one of the money kinds. It owns a COA
/// leaf under its kind's group (1131-1, 1131-2, …), so each account balances on its own. The main account of a kind
/// posts to the group code itself.
/// </remarks>
public sealed class MoneyAccountService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock,
    CommandGuard guard, Numbering numbering, JournalPoster journal, Outbox outbox)
{
    public const int OpeningNotesMax = 300;
    public const int NameMax = 120;
    public const int NumberMax = 40;

    /// <summary>The kinds in the order the dropdowns read them.</summary>
    static readonly MoneyAccountKind[] Order =
        [MoneyAccountKind.Bank, MoneyAccountKind.CardSettlement,
         MoneyAccountKind.EasyPaisa, MoneyAccountKind.JazzCash];

    /// <summary>The shop's active accounts an operator may be offered: the tender tiles and the dropdown boxes.</summary>
    public async Task<IReadOnlyList<MoneyAccountDto>> ActiveAsync(Actor actor, CancellationToken ct)
    {
        actor.RequireAny("sale.post", "payment.receive", "payment.make", "expense.post", "purchase.post", "sale.return",
            "accounting.view", "store.configure");
        return ForTills(await db.MoneyAccounts.AsNoTracking().Where(a => a.TenantId == actor.TenantId).ToListAsync(ct));
    }

    /// <summary>The active accounts in dropdown order, without their full numbers.</summary>
    public static IReadOnlyList<MoneyAccountDto> ForTills(IEnumerable<MoneyAccount> accounts) =>
        Sorted(accounts.Where(a => a.IsActive)).Select(a => ToDto(a, false)).ToList();

    /// <summary>By kind in dropdown order, the main account of each kind first, then the added ones by code.</summary>
    static IEnumerable<MoneyAccount> Sorted(IEnumerable<MoneyAccount> accounts) =>
        accounts.OrderBy(a => Array.IndexOf(Order, a.Kind)).ThenByDescending(a => a.IsMain).ThenBy(a => a.AccountCode, StringComparer.Ordinal);

    public static MoneyAccountDto ToDto(MoneyAccount a, bool fullNumber) => new(
        a.Id, (MoneyAccountKindDto)a.Kind, (TenderDto)MoneyAccountKinds.TenderOf(a.Kind), a.Name,
        fullNumber ? a.Number : null, NumberShown(a), a.AccountCode, a.IsMain, a.IsActive, a.Version,
        Label: MoneyAccountKinds.Label(a.Name, a.Number));

    /// <summary>The number as it is shown: a wallet's number in full, any other masked.</summary>
    public static string? NumberShown(MoneyAccount a) => a.Kind is MoneyAccountKind.EasyPaisa or MoneyAccountKind.JazzCash
        ? Clean(a.Number) : MoneyAccountKinds.Mask(a.Number);

    /// <summary>The dropdown caption: the account's name, with its number after a dot when it has one.</summary>
    public static string TillLabel(MoneyAccount a)
    {
        var number = NumberShown(a);
        return number is null ? a.Name : a.Name + " · " + number;
    }

    /// <summary>An untouched main account posts where it always did, without naming itself; one the shop has named or numbered says so.</summary>
    public static bool IsUntouched(MoneyAccount a) => a.IsMain && a.Number is null && a.Name == DefaultMainName(a.Kind);

    /// <summary>The account block of a sale's snapshot: how it is named for the shop when it has been adjusted or added, null when it is just the default.</summary>
    public static string? Snapshot(MoneyAccount a) => IsUntouched(a) ? null : MoneyAccountKinds.Label(a.Name, a.Number);

    /// <summary>The name a main account is seeded with: its group's name in the system chart.</summary>
    public static string DefaultMainName(MoneyAccountKind kind) =>
        SystemAccounts.Chart.First(c => c.Code == MoneyAccountKinds.GroupCode(kind)).Name;

    public async Task<MoneyChoice> ChooseAsync(
        Guid tenantId, Tender tender, Guid? requested, CancellationToken ct,
        Guid? preferred = null, string field = "moneyAccountId")
    {
        if (MoneyAccountKinds.ForTender(tender) is not { } kind)
        {
            if (requested is not null) throw new DomainException("money_account.not_for_tender",
                $"{Tenders.Label(tender)} goes to no bank or wallet account: leave the account out.",
                new Dictionary<string, object?> { [field] = "Only card, bank transfer, EasyPaisa and JazzCash go to an account." });
            return new MoneyChoice(SystemAccounts.ForTender(tender), null, null);
        }
        var accounts = await db.MoneyAccounts.AsNoTracking().Where(a => a.TenantId == tenantId && a.Kind == kind).ToListAsync(ct);
        if (requested is { } id)
        {
            var named = accounts.SingleOrDefault(a => a.Id == id);
            if (named is null)
            {
                var other = await db.MoneyAccounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == id && a.TenantId == tenantId, ct);
                throw other is not null
                    ? new DomainException("money_account.wrong_kind",
                        $"{other.Name} is not a {Tenders.Label(tender)} account. Choose one that is.", new Dictionary<string, object?> { [field] = $"Choose a {Tenders.Label(tender)} account." })
                    : new DomainException("money_account.unknown",
                        "That account was not found. Choose one of the shop's accounts.", new Dictionary<string, object?> { [field] = "Choose one of the shop's accounts." });
            }
            if (!named.IsActive) throw new DomainException("money_account.inactive",
                $"{named.Name} is switched off (Settings › Bank & wallet accounts). Choose another account.", new Dictionary<string, object?> { [field] = $"{named.Name} is switched off." });
            return new MoneyChoice(named.AccountCode, named.Id, Snapshot(named));
        }

        var defaultId = Tenders.Parse(await db.StoreSettings.AsNoTracking().Select(s => s.TendersJson).SingleAsync(ct))
            .FirstOrDefault(t => (Tender)t.Tender == tender)?.DefaultMoneyAccountId;
        var chosen = accounts.FirstOrDefault(a => a.Id == preferred && a.IsActive)
            ?? accounts.FirstOrDefault(a => a.Id == defaultId && a.IsActive)
            ?? accounts.FirstOrDefault(a => a.IsMain);
        return chosen is null
            ? new MoneyChoice(MoneyAccountKinds.GroupCode(kind), null, null)
            : new MoneyChoice(chosen.AccountCode, chosen.Id, Snapshot(chosen));
    }

    /// <summary>The account an intent named, for one that may also be stored with none (a plain earlier row); its snapshot included.</summary>
    public async Task<MoneyChoice> OfIntentAsync(Guid tenantId, Tender tender, Guid? moneyAccountId, CancellationToken ct)
    {
        var kind = MoneyAccountKinds.ForTender(tender) ?? throw new ArgumentOutOfRangeException(nameof(tender));
        var account = moneyAccountId is { } id
            ? await db.MoneyAccounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == id && a.TenantId == tenantId, ct) : null;
        return account is null
            ? new MoneyChoice(MoneyAccountKinds.GroupCode(kind), null, null)
            : new MoneyChoice(account.AccountCode, account.Id, Snapshot(account));
    }

    /// <summary>The account a management intent (expense, payment, shift, opening) names, validated for the kinds that intent allows.</summary>
    public async Task<MoneyAccount> RequireAsync(
        Guid tenantId, Guid id, string field, IReadOnlyCollection<MoneyAccountKind> kinds, CancellationToken ct)
    {
        var account = await db.MoneyAccounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == id && a.TenantId == tenantId, ct)
            ?? throw new DomainException("money_account.unknown",
                "That account was not found. Choose one of the shop's accounts.", new Dictionary<string, object?> { [field] = "Choose one of the shop's accounts." });
        if (!kinds.Contains(account.Kind)) throw new DomainException("money_account.wrong_kind",
            $"{account.Name} cannot be used here. Choose a bank or wallet account.", new Dictionary<string, object?> { [field] = "Choose a bank or wallet account." });
        if (!account.IsActive) throw new DomainException("money_account.inactive",
            $"{account.Name} is switched off (Settings › Bank & wallet accounts). Choose another account.", new Dictionary<string, object?> { [field] = $"{account.Name} is switched off." });
        return account;
    }

    public Task<MoneyAccount?> MainAsync(Guid tenantId, MoneyAccountKind kind, CancellationToken ct) =>
        db.MoneyAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.TenantId == tenantId && a.Kind == kind && a.IsMain, ct);

    /// <summary>Adds an account with its own ledger leaf.</summary>
    /// <remarks>With <see cref="AddMoneyAccountRequest.Opening"/> the account comes with its opening balance, posted
    /// against the opening balance account (3100) in the same write.</remarks>
    public async Task<MoneyAccountDto> AddAsync(Actor actor, AddMoneyAccountRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        if (r.Opening is not null) actor.Require("opening.post");
        var kind = (MoneyAccountKind)r.Kind;
        var errors = new Dictionary<string, object?>();
        if (!Enum.IsDefined(kind)) errors["kind"] = "Choose bank, card_settlement, easy_paisa or jazz_cash.";
        var (name, number) = Check(r.Name, r.Number, errors);
        if (errors.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        var id = await uow.WriteAsync(async () =>
        {
            await UniqueNameAsync(actor.TenantId, kind, name, except: null, ct);
            var group = MoneyAccountKinds.GroupCode(kind);
            // The next leaf under the group (1131 → 1131-1 → 1131-2), nothing reused: a posted account keeps its code forever.
            var last = (await db.Accounts.AsNoTracking().Where(a => a.TenantId == actor.TenantId && a.Code.StartsWith(group + "-"))
                .Select(a => a.Code).ToListAsync(ct))
                .Select(c => int.TryParse(c[(group.Length + 1)..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
            if (last >= 99) throw new DomainException("money_account.limit",
                $"A shop can add up to {99} accounts of one kind.");
            var now = clock.UtcNow;
            var code = MoneyAccountKinds.SubCode(group, last + 1);
            var account = new MoneyAccount
            {
                Id = Ids.New(), TenantId = actor.TenantId, Kind = kind, Name = name, Number = number,
                AccountCode = code, IsMain = false, IsActive = r.IsActive, Version = 1, CreatedAtUtc = now, UpdatedAtUtc = now,
            };
            db.MoneyAccounts.Add(account);
            // The account row and its leaf COA ledger are ONE write: posting into a code with no account would fail.
            db.Accounts.Add(new Account
            {
                Id = Ids.New(), TenantId = actor.TenantId, Code = code, Name = name, Type = AccountType.Asset,
                IsSystem = false, IsActive = r.IsActive, ParentCode = group,
            });
            audit.Record(actor, actor.TenantId, "money_account.add", "money_account", account.Id, after: AuditOf(account));
            if (r.Opening is not null)
            {
                await db.SaveChangesAsync(ct);
                await OpenAsync(actor, account, account.Id, r.Opening.Amount, r.Opening.AsOfDate, r.Opening.Notes, adjustment: false, ct);
            }
            return account.Id;
        }, ct);

        var added = await db.MoneyAccounts.AsNoTracking().SingleAsync(a => a.Id == id, ct);
        return r.Opening is null ? ToDto(added, fullNumber: true) with { HasPostings = false }
            : ToDto(added, fullNumber: true) with { OpeningBalance = r.Opening.Amount, HasPostings = true };
    }

    /// <summary>Posts an opening balance or an adjustment of it for one account, once per command.</summary>
    public async Task<MoneyOpeningDto> PostOpeningAsync(Actor actor, Guid moneyAccountId, PostMoneyOpeningRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        actor.Require("opening.post");
        var hash = RequestHash.Of(new { moneyAccountId, r });
        var openingId = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, "money_account.opening", hash, ct) is { } existing) return existing;
            var account = await db.MoneyAccounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == moneyAccountId && a.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Money account", moneyAccountId);
            var opening = await OpenAsync(actor, account, r.CommandId, r.Amount, r.AsOfDate, r.Notes, r.Adjustment, ct);
            guard.Record(actor, r.CommandId, "money_account.opening", hash, "money_opening", opening.Id);
            return opening.Id;
        }, ct);
        return await OpeningAsync(actor, openingId, ct);
    }

    /// <summary>One opening row with the account's opening total and its book balance now, so the page reads the register, not a stored figure.</summary>
    public async Task<MoneyOpeningDto> OpeningAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var o = await db.MoneyAccountOpenings.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Opening balance", id);
        var total = (await db.MoneyAccountOpenings.AsNoTracking().Where(x => x.MoneyAccountId == o.MoneyAccountId).Select(x => x.Amount).ToListAsync(ct)).Sum();
        var balance = await BookBalanceAsync(actor.TenantId, o.AccountCode, ct);
        return new MoneyOpeningDto(o.Id, o.Number, o.MoneyAccountId, o.AccountName, o.AccountCode, o.Kind, o.Amount,
            o.AsOfDate, o.Notes, total, balance, o.PostedAtUtc);
    }

    async Task<decimal> BookBalanceAsync(Guid tenantId, string accountCode, CancellationToken ct) =>
        (await db.JournalLines.AsNoTracking().Where(l => l.AccountCode == accountCode)
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == tenantId), l => l.EntryId, e => e.Id, (l, e) => new { l.Debit, l.Credit })
            .ToListAsync(ct)).Sum(l => l.Debit - l.Credit);

    /// <summary>Posts one opening row, entering it on a first entry, or ADJUSTING the account's opening balance by a signed amount (a logged, reasoned row).</summary>
    async Task<MoneyAccountOpening> OpenAsync(
        Actor actor, MoneyAccount account, Guid commandId, decimal amount, DateOnly? asOfDate, string? notesText, bool adjustment, CancellationToken ct)
    {
        var notes = Clean(notesText);
        var today = clock.BusinessDate(clock.UtcNow);
        var date = asOfDate ?? today;

        var hasPostings = await db.JournalLines.AsNoTracking().Where(l => l.AccountCode == account.AccountCode)
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == actor.TenantId), l => l.EntryId, e => e.Id, (l, e) => l.AccountCode)
            .AnyAsync(ct);
        if (hasPostings && !adjustment) throw new DomainException("money_account.has_postings",
            $"{account.Name} already has postings, so its opening balance cannot be entered or replaced. Record a dated adjustment with a reason instead: it is added to the account's book on its date and nothing already posted changes.",
            new Dictionary<string, object?> { ["adjustment"] = "Send this as an adjustment, with a reason." });
        var errors = new Dictionary<string, object?>();
        if (amount == 0 || Math.Round(amount, 2) != amount) errors["amount"] = "Enter the amount in rupees, with at most 2 decimals.";
        else if (!hasPostings && amount < 0) errors["amount"] = "Enter what was in the account: an amount above 0.";
        if (date > today) errors["asOfDate"] = "The date cannot be in the future.";
        if (notes is not null && notes.Length > OpeningNotesMax) errors["notes"] = $"Keep the note to {OpeningNotesMax} characters.";
        else if (hasPostings && notes is null) errors["notes"] = "Say why the opening balance is being adjusted.";
        if (errors.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        var label = MoneyAccountKinds.Label(account.Name, account.Number);
        var total = (await db.MoneyAccountOpenings.AsNoTracking().Where(o => o.MoneyAccountId == account.Id).Select(o => o.Amount).ToListAsync(ct)).Sum();
        var balance = await BookBalanceAsync(actor.TenantId, account.AccountCode, ct);
        if (total + amount < 0 || balance + amount < 0) throw new DomainException("money_opening.below_zero",
            $"That would take {label} below zero: its opening balance so far is Rs {Money.Format(total)} and its book stands at Rs {Money.Format(balance)}.",
            new Dictionary<string, object?> { ["openingTotal"] = total, ["balance"] = balance });
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
        var opening = new MoneyAccountOpening
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId, MoneyAccountId = account.Id,
            AccountCode = account.AccountCode, AccountName = label, Kind = hasPostings ? "adjustment" : "opening",
            Amount = amount, AsOfDate = date, Notes = notes, PostedAtUtc = clock.UtcNow, CommandId = commandId,
            StaffId = actor.StaffId, StaffName = actor.StaffName,
        };
        opening.Number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null, "money_opening", branch.Code + "-MO", ct);
        var tender = MoneyAccountKinds.TenderOf(account.Kind);
        // Equity signed against the account: a debit of the account is a credit to 3100, and the other way round.
        var settlement = amount > 0
            ? new JournalDraft().Debit(account.AccountCode, amount, tender: tender).Credit("3100", amount)
            : new JournalDraft().Debit("3100", -amount).Credit(account.AccountCode, -amount, tender: tender);
        db.MoneyAccountOpenings.Add(opening);
        await journal.PostAsync(actor, date, "money_opening", opening.Id, opening.Number,
            hasPostings ? $"Opening balance adjustment of {label}: {notes}" : $"Opening balance of {label} as of {date:dd-MM-yyyy}", settlement, ct);
        audit.Record(actor, actor.TenantId, hasPostings ? "money_account.opening_adjust" : "money_account.opening", "money_account", account.Id,
            new { total, balance }, new { opening.Number, opening.Kind, opening.Amount, opening.AsOfDate, openingTotal = total + amount, balance = balance + amount, account.AccountCode }, notes);
        await outbox.AddAsync(actor, "money_opening.posted", "money_opening", opening.Id,
            new { opening.Id, opening.Number, opening.Kind, moneyAccountId = opening.MoneyAccountId, accountName = label, accountCode = opening.AccountCode,
                opening.Amount, opening.AsOfDate, opening.Notes, opening.StaffId, opening.StaffName, opening.CommandId }, ct, 1);
        return opening;
    }

    public async Task<MoneyAccountListDto> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var accounts = await db.MoneyAccounts.AsNoTracking().Where(a => a.TenantId == actor.TenantId).ToListAsync(ct);
        var openings = (await db.MoneyAccountOpenings.AsNoTracking().Where(o => o.TenantId == actor.TenantId)
                .Select(o => new { o.MoneyAccountId, o.Amount })
                .ToListAsync(ct))
            .GroupBy(o => o.MoneyAccountId)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.Amount));
        var codes = accounts.Select(a => a.AccountCode).ToList();
        var posted = (await db.JournalLines.AsNoTracking().Where(l => codes.Contains(l.AccountCode))
            .Select(l => l.AccountCode).Distinct().ToListAsync(ct)).ToHashSet();
        return new MoneyAccountListDto(Sorted(accounts).Select(a => ToDto(a, fullNumber: true) with
        {
            // The opening total and whether the account has postings, so the page knows whether to offer
            // an opening balance or an adjustment.
            OpeningBalance = openings.TryGetValue(a.Id, out var opening) ? opening : null,
            HasPostings = posted.Contains(a.AccountCode),
        }).ToList());
    }

    public async Task<MoneyAccountDto> UpdateAsync(Actor actor, Guid id, UpdateMoneyAccountRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var errors = new Dictionary<string, object?>();
        var (name, number) = Check(r.Name, r.Number, errors);
        if (errors.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        await uow.WriteAsync(async () =>
        {
            var account = await db.MoneyAccounts.SingleOrDefaultAsync(a => a.Id == id && a.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Money account", id);
            if (account.Version != r.ExpectedVersion) throw new ConflictException("concurrency.version_mismatch",
                "This account was changed by someone else. Reload and try again.", new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = account.Version });
            await UniqueNameAsync(actor.TenantId, account.Kind, name, account.Id, ct);
            if (!r.IsActive && account.IsActive)
            {
                // A main account stays on: it is where its tender posts when no other account is chosen.
                if (account.IsMain) throw new DomainException("money_account.main_required",
                    $"{account.Name} is the main {Tenders.Label(MoneyAccountKinds.TenderOf(account.Kind))} account: it stays on. Rename it instead.",
                    new Dictionary<string, object?> { ["isActive"] = "The main account cannot be switched off." });
                var tender = MoneyAccountKinds.TenderOf(account.Kind);
                var def = Tenders.Parse(await db.StoreSettings.AsNoTracking().Select(s => s.TendersJson).SingleAsync(ct))
                    .FirstOrDefault(t => (Tender)t.Tender == tender)?.DefaultMoneyAccountId;
                if (def == account.Id) throw new DomainException("money_account.is_default",
                    $"{account.Name} is where {Tenders.Label(tender)} goes by default (Settings › Payments). Choose another default first.",
                    new Dictionary<string, object?> { ["isActive"] = $"The default account for {Tenders.Label(tender)} stays on." });
            }
            await ApplyAsync(actor, account, name, number, r.IsActive, ct);
            return true;
        }, ct);
        return ToDto(await db.MoneyAccounts.AsNoTracking().SingleAsync(a => a.Id == id, ct), fullNumber: true);
    }

    /// <summary>Renames (and renumbers) an account and switches it on or off, keeping its leaf's name and state in step, and audits the change.</summary>
    internal async Task ApplyAsync(Actor actor, MoneyAccount account, string name, string? number, bool active, CancellationToken ct)
    {
        var before = AuditOf(account);
        account.Name = name;
        account.Number = number;
        account.IsActive = active;
        account.Version++;
        account.UpdatedAtUtc = clock.UtcNow;
        if (!account.IsMain && await db.Accounts.SingleOrDefaultAsync(a => a.TenantId == account.TenantId && a.Code == account.AccountCode, ct) is { } leaf)
        {
            leaf.Name = name;
            // A switched-off account's leaf is switched off with it.
            leaf.IsActive = active;
        }
        audit.Record(actor, actor.TenantId, "money_account.update", "money_account", account.Id, before, AuditOf(account));
    }

    async Task UniqueNameAsync(Guid tenantId, MoneyAccountKind kind, string name, Guid? except, CancellationToken ct)
    {
        var names = await db.MoneyAccounts.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.Kind == kind && a.Id != except).Select(a => a.Name)
            .ToListAsync(ct);
        if (names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) throw new DomainException("validation.failed",
            "Please correct the highlighted fields.", new Dictionary<string, object?> { ["name"] = $"Another {Tenders.Label(MoneyAccountKinds.TenderOf(kind))} account is called {name}." });
    }

    static (string Name, string? Number) Check(string? name, string? number, Dictionary<string, object?> errors)
    {
        var n = Clean(name) ?? string.Empty;
        if (n.Length == 0) errors["name"] = "Name the account, e.g. Meezan current or JazzCash Ali.";
        else if (n.Length > NameMax) errors["name"] = $"Keep the name to {NameMax} characters.";
        var num = Clean(number);
        if (num is not null && num.Length > NumberMax) errors["number"] = $"Keep the number to {NumberMax} characters.";
        else if (num is not null && !num.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '+' or '-' or '/'))
            errors["number"] = "Use letters, digits, spaces, dashes, + or / only.";
        return (n, num);
    }

    static object AuditOf(MoneyAccount a) => new { Kind = a.Kind.ToString(), a.Name, a.Number, a.AccountCode, a.IsMain, a.IsActive };

    static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The main account of every kind, named from the given labels where one is set, else with the default name.</summary>
    public static IEnumerable<MoneyAccount> MainAccounts(
        Guid tenantId, DateTime now, IReadOnlyDictionary<MoneyAccountKind, string>? labels = null) =>
        MoneyAccountKinds.All.Select(kind => new MoneyAccount
        {
            Id = Ids.New(), TenantId = tenantId, Kind = kind, IsMain = true, IsActive = true,
            AccountCode = MoneyAccountKinds.GroupCode(kind),
            Name = labels?.GetValueOrDefault(kind) is { Length: > 0 } configured ? configured.Trim()[..Math.Min(configured.Trim().Length, NameMax)] : DefaultMainName(kind),
            Version = 1, CreatedAtUtc = now, UpdatedAtUtc = now,
        });

    /// <summary>
    /// Gives every tenant the main accounts it lacks, named from Settings › Tenders where the store's settings
    /// belong to that tenant, and saves them.
    /// </summary>
    public static async Task EnsureMainAccountsAsync(IStoreDb db, DateTime now, CancellationToken ct)
    {
        var tenants = await db.Accounts.AsNoTracking().Select(a => a.TenantId).Distinct().ToListAsync(ct);
        if (tenants.Count == 0) return;
        var mains = await db.MoneyAccounts.AsNoTracking().Where(a => a.IsMain).Select(a => new { a.TenantId, a.Kind }).ToListAsync(ct);
        var settings = await db.StoreSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        var configured = (settings is null ? new List<TenderSettingDto>() : Tenders.Parse(settings.TendersJson))
            .Where(t => MoneyAccountKinds.ForTender((Tender)t.Tender) is not null)
            .ToDictionary(t => MoneyAccountKinds.ForTender((Tender)t.Tender)!.Value, t => t.AccountLabel);
        foreach (var tenant in tenants)
        {
            var have = mains.Where(m => m.TenantId == tenant).Select(m => m.Kind).ToHashSet();
            var labels = settings is not null && settings.TenantId == tenant ? configured : null;
            foreach (var account in MainAccounts(tenant, now, labels).Where(a => !have.Contains(a.Kind))) db.MoneyAccounts.Add(account);
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Every account a tenant has.</summary>
    public static Task<List<MoneyAccount>> AllAsync(IStoreDb db, Guid tenantId, CancellationToken ct) =>
        db.MoneyAccounts.AsNoTracking().Where(a => a.TenantId == tenantId).ToListAsync(ct);
}
