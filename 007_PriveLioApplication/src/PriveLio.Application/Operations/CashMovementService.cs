/*
 * Records the shop's non-sale cash movements and reads them back, and it also reads and moves the
 * closed-books date. The three public posting methods check permission, turn their request into a
 * kind, tender, counter and account, and hand off to PostAsync. Inside one UnitOfWork write,
 * PostAsync looks up any earlier result for the command, then validates, resolves the shift and
 * money accounts, and builds and numbers the movement. It then posts its journal, adds an outbox
 * message, records the command and completes any approval. After the write commits, PostAsync
 * reads the row back through ListAsync with onlyId, so a caller gets the same DTO a list would
 * show. The period-lock pair reads and writes BooksClosedThrough on the single store settings row.
 */
using System.Globalization;
using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Application.Reporting;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Operations;

/// <summary>
/// The cash the shop moves that no sale accounts for: expenses, bank deposits and withdrawals,
/// transfers between the shop's money accounts, and owner drawings and capital. Each movement is
/// written with its balanced journal, its outbox message and its command record in one unit of
/// work, so a retried command returns the movement it already wrote. The closed-books line is
/// read and moved here too.
/// </summary>
public sealed class CashMovementService
{
    /// <summary>
    /// These strings are used three ways: as the journal and outbox type for owner movements, as
    /// kind filter values in ListAsync, and as the names KindOf returns. Changing one changes all
    /// three.
    /// </summary>
    public const string OwnerDrawingType = "owner_drawing";
    public const string OwnerCapitalType = "owner_capital";

    /// <summary>
    /// These are the money-account kinds a deposit, withdrawal or owner movement may name. A money
    /// transfer accepts MoneyAccountKinds.All instead.
    /// </summary>
    private static readonly MoneyAccountKind[] DrawerKinds = [MoneyAccountKind.Bank, MoneyAccountKind.EasyPaisa, MoneyAccountKind.JazzCash];

    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly CommandGuard _guard;
    private readonly Numbering _numbering;
    private readonly JournalPoster _journal;
    private readonly Outbox _outbox;
    private readonly Audit _audit;
    private readonly DraftService _drafts;
    private readonly IClock _clock;
    private readonly MoneyAccountService _moneyAccounts;
    private readonly ApprovalService _approvals;

    public CashMovementService(IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering,
        JournalPoster journal, Outbox outbox, Audit audit, DraftService drafts, IClock clock,
        MoneyAccountService moneyAccounts, ApprovalService approvals)
    {
        _db = db;
        _uow = uow;
        _guard = guard;
        _numbering = numbering;
        _journal = journal;
        _outbox = outbox;
        _audit = audit;
        _drafts = drafts;
        _clock = clock;
        _moneyAccounts = moneyAccounts;
        _approvals = approvals;
    }

    public async Task<CashMovementDto> ExpenseAsync(Actor actor, PostExpenseRequest r, CancellationToken ct)
    {
        actor.Require("expense.post");
        // The request carries the tender as a number cast to Tender. On-account and advance are
        // refused before any database work, because an expense must already be paid.
        if ((Tender)r.Tender is Tender.OnAccount or Tender.Advance)
            throw new DomainException("payment.bad_tender",
                "Choose how it was paid: cash, bank, card or wallet. An unpaid bill from a supplier is a purchase.");
        // The hash covers the whole request, including draft and money account, so a retry must
        // resend the same fields for the guard to match it. The "6000" passed here is replaced in
        // PostAsync by the chosen category's own account code.
        return await PostAsync(actor, r.CommandId, "expense.post", RequestHash.Of(r), CashMovementKind.Expense,
            r.Amount, (Tender)r.Tender, r.CounterId, r.Category, "6000", r.Payee, r.Reference, r.Notes, ct,
            r.DraftId, r.DraftVersion, r.MoneyAccountId);
    }

    /// <summary>
    /// Drawings or capital: the owner takes cash out of the shop or puts cash in, and the
    /// bookkeeping must say so — owner drawings reduces what the business owns, owner capital
    /// increases it. The kind is part of the request hash, so one command id cannot name both.
    /// Without a money account the cash goes through a counter's drawer.
    /// </summary>
    public async Task<CashMovementDto> OwnerCashAsync(Actor actor, PostOwnerCashRequest r, CancellationToken ct)
    {
        actor.Require("cash.owner");
        // Any kind other than "drawing" or "capital", including null, is refused and the error
        // names the kind field.
        var kind = r.Kind switch
        {
            "drawing" => CashMovementKind.OwnerDrawing,
            "capital" => CashMovementKind.OwnerCapital,
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["kind"] = "Choose whether the owner took cash out of the shop (drawing) or put cash in (capital)." }),
        };
        // With no money account, the tender is Cash and the counter is kept, so PostAsync requires
        // an open shift on that counter. With an account, the counter is dropped and PostAsync
        // swaps the tender for the one matching the account's kind. The account code, 3200 for
        // drawings and 3000 for capital, is the side of the journal opposite the money.
        return await PostAsync(actor, r.CommandId, kind is CashMovementKind.OwnerDrawing ? "owner_cash.post" : "owner_cash.post",
            RequestHash.Of(r), kind, r.Amount, r.MoneyAccountId is null ? Tender.Cash : Tender.BankTransfer,
            r.MoneyAccountId is null ? r.CounterId : null, category: null,
            account: kind is CashMovementKind.OwnerDrawing ? "3200" : "3000",
            payee: null, reference: r.Reference, notes: r.Notes, ct, moneyAccountId: r.MoneyAccountId);
    }

    public async Task<CashMovementDto> TransferAsync(Actor actor, PostCashTransferRequest r, CancellationToken ct)
    {
        actor.Require("expense.post");
        // Unknown or missing kinds are refused on the kind field. The request object itself is
        // passed through as transfer, so PostAsync can apply the approval line. The "1010" sent as
        // account is replaced in PostAsync for all three transfer kinds.
        var kind = r.Kind switch
        {
            "deposit" => CashMovementKind.BankDeposit,
            "withdrawal" => CashMovementKind.BankWithdrawal,
            "transfer" => CashMovementKind.MoneyTransfer,
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["kind"] = "Choose a deposit to the bank, a withdrawal from it, or a transfer between the shop's accounts." }),
        };
        // A deposit or a withdrawal passes through a counter's drawer; a transfer between two of the
        // shop's accounts names none. The approval id is left out of the hash, so a retry that now
        // carries an approval replays the same command.
        return await PostAsync(actor, r.CommandId, "cash.transfer", RequestHash.Of(r with { ApprovalId = null }),
            kind, r.Amount, kind == CashMovementKind.MoneyTransfer ? Tender.BankTransfer : Tender.Cash,
            kind != CashMovementKind.MoneyTransfer ? r.CounterId : null, category: null, account: "1010",
            payee: null, reference: r.Reference, notes: r.Notes, ct, moneyAccountId: r.MoneyAccountId,
            toMoneyAccountId: r.ToMoneyAccountId, transfer: r);
    }

    /// <summary>
    /// All three posting methods meet here. The optional trailing arguments are filled only by the
    /// caller that needs them: the draft fields by ExpenseAsync, and the destination account and
    /// transfer request by TransferAsync.
    /// </summary>
    private async Task<CashMovementDto> PostAsync(Actor actor, Guid commandId, string commandType, string hash,
        CashMovementKind kind, decimal amount, Tender tender, Guid? counterId, string? category, string account,
        string? payee, string? reference, string? notes, CancellationToken ct,
        Guid? draftId = null, int? draftVersion = null, Guid? moneyAccountId = null,
        Guid? toMoneyAccountId = null, PostCashTransferRequest? transfer = null)
    {
        // The lambda returns the movement id, either the one written now or the one an earlier run
        // of the same command wrote. Only that id leaves the write.
        var resultId = await _uow.WriteAsync(async () =>
        {
            // The guard is checked before any validation. A replay of a command that already
            // succeeded returns its id even if the shift has since closed or the approval has been
            // spent.
            var existing = await _guard.ExistingResultAsync(commandId, commandType, hash, ct);
            if (existing is not null) return existing.Value;
            // Only ExpenseAsync supplies a draft id, so no other kind consumes a draft.
            if (draftId is not null)
                // The draft the expense was filed from is consumed first.
                await _drafts.ConsumeAsync(actor, draftId.Value, draftVersion, "expense", null, [], ct);
            Money.Exact(amount, "amount");
            // Zero and negative amounts are refused. Direction comes from the kind and never from
            // the sign, so a withdrawal is a positive amount with debit and credit swapped.
            if (amount <= 0) throw new DomainException("payment.not_positive", "Enter the amount.");
            // An expense goes on its category's own ledger account; an unknown category is refused,
            // named on `category`.
            ExpenseCategoryDto? expenseTo = null;
            if (kind == CashMovementKind.Expense)
            {
                // A category that ExpenseCategoryService does not accept for new expenses comes
                // back as null, and the error names the category field.
                expenseTo = await ExpenseCategoryService.ForNewExpenseAsync(_db, actor.TenantId, category, ct) ??
                    throw Field("category", "Choose what the expense was for.");
                account = expenseTo.AccountCode;
            }

            // A transfer from the shop's approval line up takes a manager's approval.
            ApprovalUse? approval = null;
            // Expenses skip the settings read. For other kinds, SingleAsync expects exactly one
            // store settings row and throws otherwise.
            decimal? approvalFrom = kind == CashMovementKind.Expense
                ? null
                : await _db.StoreSettings.AsNoTracking().Select(s => s.TransferApprovalFrom).SingleAsync(ct);
            // The check applies only when transfer is set, which means a call from TransferAsync,
            // and only when a line is configured. An amount equal to the line already needs
            // approval: with a line of 50,000, an amount of 50,000 needs it and 49,999.99 does
            // not.
            if (transfer is not null && approvalFrom is { } approvalLine && amount >= approvalLine)
            {
                // The request's approval id is spent against a subject built from the transfer
                // itself. The cash.move_large permission is then checked on the approving actor
                // when an approval comes back, and otherwise on the caller. A caller who holds
                // that permission can therefore move large sums without an approval.
                approval = await _approvals.UseAsync(actor, transfer.ApprovalId, "cash_move",
                    ApprovalSubjects.CashMove(transfer), ct);
                if (!(approval?.Actor ?? actor).Can("cash.move_large"))
                    throw new PermissionDeniedException("cash.move_large",
                        $"Moving Rs {Rs(amount)} needs a manager's approval: this shop asks for one from Rs {Rs(approvalLine)} (Settings › Cash & shifts).",
                        new Dictionary<string, object> { ["amount"] = amount, ["approvalFrom"] = approvalLine });
            }

            Guid? shiftId = null;
            // Cash tender arises for cash expenses, for deposits and withdrawals, and for owner
            // movements without a money account.
            if (tender == Tender.Cash)
            {
                // Cash passes through the open shift of the counter it names.
                if (counterId is null)
                    throw new DomainException("payment.counter_required",
                        "Choose the counter whose drawer the cash goes through.");
                var counter = counterId.Value;
                // A shift matches only on the named counter in the actor's own branch, and only
                // while open. SingleOrDefaultAsync throws if more than one matches.
                var old = await _db.Shifts.AsNoTracking()
                    .SingleOrDefaultAsync(s => s.CounterId == counter && s.BranchId == actor.BranchId && s.Status == ShiftStatus.Open, ct);
                if (old is null)
                    throw new DomainException("shift.not_open",
                        "Open a shift on that counter first; cash must pass through a counted drawer.");
                // This shift id is stored on the movement and tagged on the journal's cash line,
                // tying the cash to a counted drawer.
                shiftId = old.Id;
            }

            MoneyChoice? money = null;
            MoneyAccount? fromAccount = null;
            MoneyAccount? toAccount = null;
            // This step resolves which money accounts the kind touches. fromAccount is the account
            // money leaves or enters on the non-cash side, and toAccount is used only by
            // transfers.
            switch (kind)
            {
                case CashMovementKind.Expense:
                    // For an expense, MoneyAccountService picks the paying account from the tender
                    // and the optional id. fromAccount stays null, but the expense journal,
                    // description and stored name use money instead.
                    money = await _moneyAccounts.ChooseAsync(actor.TenantId, tender, moneyAccountId, ct, null, nameof(moneyAccountId));
                    break;
                case CashMovementKind.BankDeposit or CashMovementKind.BankWithdrawal:
                    // A named account must be a bank or wallet kind. With no name, the main bank
                    // account is used.
                    fromAccount = moneyAccountId is not null
                        ? await _moneyAccounts.RequireAsync(actor.TenantId, moneyAccountId.Value, nameof(moneyAccountId), DrawerKinds, ct)
                        : await _moneyAccounts.MainAsync(actor.TenantId, MoneyAccountKind.Bank, ct);
                    break;
                case CashMovementKind.OwnerDrawing or CashMovementKind.OwnerCapital:
                    // Without an account the owner's cash goes through the drawer and the tender
                    // stays Cash. With one, the tender follows the account's kind.
                    if (moneyAccountId is not null)
                    {
                        fromAccount = await _moneyAccounts.RequireAsync(actor.TenantId, moneyAccountId.Value, nameof(moneyAccountId), DrawerKinds, ct);
                        tender = MoneyAccountKinds.TenderOf(fromAccount.Kind);
                    }
                    break;
                default:
                    // Both ends of a transfer must be named, may be of any kind, and must differ.
                    // The movement's tender is taken from the source account.
                    fromAccount = await _moneyAccounts.RequireAsync(actor.TenantId, moneyAccountId
                        ?? throw Field("moneyAccountId", "Choose the account the money leaves."), nameof(moneyAccountId), MoneyAccountKinds.All, ct);
                    toAccount = await _moneyAccounts.RequireAsync(actor.TenantId, toMoneyAccountId
                        ?? throw Field("toMoneyAccountId", "Choose the account the money goes to."), nameof(toMoneyAccountId), MoneyAccountKinds.All, ct);
                    if (toAccount.Id == fromAccount.Id)
                        throw Field("toMoneyAccountId", "Choose another account to move the money to.");
                    tender = MoneyAccountKinds.TenderOf(fromAccount.Kind);
                    break;
            }
            // When no fromAccount was resolved, these fall back to "1010" and BankTransfer. That
            // happens for expenses and for owner movements through the drawer, whose journals use
            // other accounts.
            var ledgerAccount = fromAccount?.AccountCode ?? "1010";
            var ledgerTender = fromAccount is null ? Tender.BankTransfer : MoneyAccountKinds.TenderOf(fromAccount.Kind);
            // A bank account that MoneyAccountService.IsUntouched reports is described as "the
            // bank" rather than by its name and number, as is a missing account.
            var accountLabel = fromAccount is null
                || (MoneyAccountService.IsUntouched(fromAccount) && fromAccount.Kind == MoneyAccountKind.Bank)
                ? "the bank"
                : MoneyAccountKinds.Label(fromAccount.Name, fromAccount.Number);
            // The stored AccountCode is replaced here. Deposits and withdrawals store the
            // bank-side account and transfers store the destination. Owner movements keep 3200 or
            // 3000, and expenses keep their category's account.
            switch (kind)
            {
                case CashMovementKind.BankDeposit: account = ledgerAccount; break;
                case CashMovementKind.BankWithdrawal: account = ledgerAccount; break;
                case CashMovementKind.MoneyTransfer: account = toAccount!.AccountCode; break;
            }

            // The branch is read for its Code, which prefixes the movement number. SingleAsync
            // throws if the actor's branch is missing.
            var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            // A single clock read feeds both PostedAtUtc and the business date, so the two always
            // agree.
            var utc = _clock.UtcNow;
            var day = _clock.BusinessDate(utc);
            // This label names the owner movement's account, or "the drawer" when the cash passed
            // through a counter. It is used in the owner descriptions and in the audit.
            var drawerLabel = fromAccount is null ? "the drawer" : MoneyAccountKinds.Label(fromAccount.Name, fromAccount.Number);
            // The journal type, the number prefix and the sentence the journal carries.
            var (type, prefix, description) = kind switch
            {
                CashMovementKind.Expense => ("expense", "EX", $"Expense: {expenseTo!.Name}{(payee is { Length: > 0 } ? $", {payee.Trim()}" : "")}"),
                CashMovementKind.BankDeposit => ("bank_deposit", "BD", $"Cash deposited to {accountLabel}"),
                CashMovementKind.BankWithdrawal => ("bank_withdrawal", "BW", $"Cash drawn from {accountLabel}"),
                CashMovementKind.OwnerDrawing => (OwnerDrawingType, "OD", $"Owner took cash from {drawerLabel}{(notes is { Length: > 0 } ? $": {notes.Trim()}" : "")}"),
                CashMovementKind.OwnerCapital => (OwnerCapitalType, "OC", $"Owner put in cash to {drawerLabel}{(notes is { Length: > 0 } ? $": {notes.Trim()}" : "")}"),
                _ => ("money_transfer", "MT", $"Moved from {MoneyAccountKinds.Label(fromAccount!.Name, fromAccount.Number)} to {MoneyAccountKinds.Label(toAccount!.Name, toAccount.Number)}"),
            };
            // CounterId is kept only for Cash tender. MoneyAccountId is the expense's chosen
            // account or the resolved fromAccount, and the stored names are snapshots taken at
            // posting.
            var movement = new CashMovement
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                Kind = kind, Category = category, AccountCode = account, Amount = amount, Tender = tender,
                CounterId = tender == Tender.Cash ? counterId : null, ShiftId = shiftId,
                Payee = Clean(payee), Reference = Clean(reference), Notes = Clean(notes),
                BusinessDate = day, PostedAtUtc = utc, CommandId = commandId, StaffId = actor.StaffId,
                MoneyAccountId = money?.MoneyAccountId ?? fromAccount?.Id,
                MoneyAccountName = kind is CashMovementKind.MoneyTransfer
                    ? MoneyAccountKinds.Label(fromAccount!.Name, fromAccount.Number)
                    : money is not null ? money.Name : (fromAccount is null ? null : MoneyAccountService.Snapshot(fromAccount)),
                ToMoneyAccountId = toAccount?.Id,
                ToMoneyAccountName = toAccount is null ? null : MoneyAccountKinds.Label(toAccount.Name, toAccount.Number),
                // Only an approval that was actually used names its approver.
                ApprovedByName = approval?.Used is { Count: > 0 } ? approval.ApproverName : null,
            };
            // The number is drawn per tenant, branch and journal type, with the branch code and
            // kind prefix joined. A branch coded "LHR" posting a deposit asks for prefix "LHR-BD".
            movement.Number = await _numbering.NextAsync(actor.TenantId, actor.BranchId, null, type, $"{branch.Code}-{prefix}", ct);
            _db.CashMovements.Add(movement);

            // Debit what the money goes to, credit what it leaves; cash lines carry the shift.
            var draft = kind switch
            {
                CashMovementKind.Expense => new JournalDraft().Debit(expenseTo!.AccountCode, amount)
                    .Credit(money!.AccountCode, amount, null, null, shiftId, tender),
                CashMovementKind.BankDeposit => new JournalDraft().Debit(ledgerAccount, amount, null, null, null, ledgerTender)
                    .Credit("1000", amount, null, null, shiftId, Tender.Cash),
                CashMovementKind.BankWithdrawal => new JournalDraft().Debit("1000", amount, null, null, shiftId, Tender.Cash)
                    .Credit(ledgerAccount, amount, null, null, null, ledgerTender),
                CashMovementKind.OwnerDrawing => fromAccount is not null
                    ? new JournalDraft().Debit("3200", amount)
                        .Credit(ledgerAccount, amount, null, null, null, ledgerTender)
                    : new JournalDraft().Debit("3200", amount).Credit("1000", amount, null, null, shiftId, Tender.Cash),
                CashMovementKind.OwnerCapital => fromAccount is not null
                    ? new JournalDraft().Debit(ledgerAccount, amount, null, null, null, ledgerTender)
                        .Credit("3000", amount)
                    : new JournalDraft().Debit("1000", amount, null, null, shiftId, Tender.Cash).Credit("3000", amount),
                _ => new JournalDraft().Debit(toAccount!.AccountCode, amount, null, null, null, MoneyAccountKinds.TenderOf(toAccount.Kind))
                    .Credit(ledgerAccount, amount, null, null, null, ledgerTender),
            };
            // Every draft has one debit and one credit of the same amount, so it balances. For
            // example, a withdrawal of 5,000 debits "1000" for 5,000, tagged with the shift and
            // Cash, and credits the bank-side account for 5,000 with that account's tender.
            await _journal.PostAsync(actor, day, type, movement.Id, movement.Number, description, draft, ct);

            // Only owner drawings and capital get an audit entry here, carrying the number, type,
            // amount, account label, shift and reference, with the notes as its remark.
            if (kind is CashMovementKind.OwnerDrawing or CashMovementKind.OwnerCapital)
                _audit.Record(actor, actor.TenantId, "owner_cash.post", "cash_movement", movement.Id,
                    null,
                    new { movement.Number, Kind = type, movement.Amount, Account = drawerLabel, movement.ShiftId, Reference = movement.Reference },
                    movement.Notes);

            // The event name follows the journal type, for example "bank_deposit.posted". The
            // payload carries the names as written, not as read later.
            await _outbox.AddAsync(actor,
                $"{type}.posted", "cash_movement", movement.Id,
                new
                {
                    Id = movement.Id, movement.Number, movement.Kind, Category = movement.Category,
                    movement.AccountCode, movement.Amount, movement.Tender, movement.BusinessDate,
                    Expense = expenseTo?.Name, movement.Payee, movement.Reference, movement.Notes,
                    movement.StaffId, StaffName = actor.StaffName, movement.CounterId, movement.MoneyAccountId,
                    movement.MoneyAccountName, movement.ToMoneyAccountId, movement.ToMoneyAccountName,
                    movement.ShiftId, movement.ApprovedByName,
                    movement.CommandId,
                }, ct, 1);

            // The command is recorded in the same write as the movement, so a retry after commit
            // finds it at the guard check. If the write fails, nothing of the movement, journal,
            // outbox or record remains.
            _guard.Record(actor, commandId, commandType, hash, "cash_movement", movement.Id);
            // One command spends the approval once.
            approval?.Complete("cash_movement", movement.Id);

            return movement.Id;
        }, ct);

        // The new row carries the actor's tenant, so the tenant filter finds it and Single holds.
        // A replay returns the earlier row in its current state, voided or not.
        return (await ListAsync(actor, null, null, ct, onlyId: resultId)).Single();
    }

    /// <summary>
    /// Cash movements in a business-date range, newest first, at most 500. The kind filter takes
    /// expense, bank_deposit, bank_withdrawal, money_transfer, bank (any of the last three),
    /// owner_drawing, owner_capital or owner (either owner kind). Voided rows are included and
    /// flagged so they can be filtered.
    /// </summary>
    public async Task<IReadOnlyList<CashMovementDto>> ListAsync(Actor actor, DateOnly? from, DateOnly? to, CancellationToken ct,
        Guid? onlyId = null, string? kind = null, string? category = null, string? status = null)
    {
        // A list needs accounting.view; the row a command just wrote may be read back by any
        // sign-in that may post or void a movement.
        if (onlyId is null)
            actor.Require("accounting.view");
        else
            actor.RequireAny(["expense.post", "expense.void", "accounting.view", "cash.owner"]);
        // Rows are filtered by tenant only, so movements from every branch of the tenant are
        // listed.
        IQueryable<CashMovement> raw = _db.CashMovements.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId);
        // With onlyId set, the other filters still apply, but PostAsync passes none of them.
        if (onlyId is { } id) raw = raw.Where(m => m.Id == id);
        // Each filter: no value keeps everything; an unknown value is refused, naming the field.
        raw = kind switch
        {
            null or "" => raw,
            "expense" => raw.Where(m => m.Kind == CashMovementKind.Expense),
            "bank_deposit" => raw.Where(m => m.Kind == CashMovementKind.BankDeposit),
            "bank_withdrawal" => raw.Where(m => m.Kind == CashMovementKind.BankWithdrawal),
            "money_transfer" => raw.Where(m => m.Kind == CashMovementKind.MoneyTransfer),
            "bank" => raw.Where(m => m.Kind == CashMovementKind.BankDeposit
                || m.Kind == CashMovementKind.BankWithdrawal || m.Kind == CashMovementKind.MoneyTransfer),
            OwnerDrawingType => raw.Where(m => m.Kind == CashMovementKind.OwnerDrawing),
            OwnerCapitalType => raw.Where(m => m.Kind == CashMovementKind.OwnerCapital),
            "owner" => raw.Where(m => m.Kind == CashMovementKind.OwnerDrawing || m.Kind == CashMovementKind.OwnerCapital),
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["kind"] = "Choose expense, bank_deposit, bank_withdrawal, money_transfer, bank, owner_drawing, owner_capital or owner." }),
        };
        // Category matches its stored code exactly. Unlike kind and status, an unknown category is
        // not refused and simply matches nothing.
        if (!string.IsNullOrWhiteSpace(category)) raw = raw.Where(m => m.Category == category);
        raw = status switch
        {
            null or "" => raw,
            "voided" => raw.Where(m => m.Status == DocumentStatus.Voided),
            "posted" => raw.Where(m => m.Status == DocumentStatus.Posted),
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["status"] = "Choose posted or voided." }),
        };
        // Both ends are inclusive. A from after to leaves nothing.
        if (from is { } f) raw = raw.Where(m => m.BusinessDate >= f);
        if (to is { } t) raw = raw.Where(m => m.BusinessDate <= t);

        // Rows are ordered by posting time, not business date. The 500 cap applies after all
        // filters, so a narrower range reaches older rows.
        var top = await raw.OrderByDescending(m => m.PostedAtUtc).Take(500).ToListAsync(ct);
        // Names are joined from staff at read, so a cashier renamed since the movement reads the
        // current name.
        var staffIds = top.Select(m => m.StaffId).Distinct().ToList();
        // A staff id with no matching staff row reads as an empty name.
        var names = await _db.Staff.AsNoTracking().Where(s => staffIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);
        // Category names come from ExpenseCategoryService, and a stored code it does not name
        // gives a null display name.
        var categories = await ExpenseCategoryService.NamesAsync(_db, actor.TenantId, ct);
        // The void details appear only when the row is voided and has a void time. A missing
        // voider name or reason becomes an empty string.
        return top.Select(m => new CashMovementDto(
            m.Id, m.Number, KindOf(m.Kind), m.Category, m.Category is { } c ? categories.GetValueOrDefault(c) : null,
            m.Amount, (TenderDto)m.Tender, m.Payee,
            m.Reference, m.Notes, m.BusinessDate, m.PostedAtUtc,
            names.GetValueOrDefault(m.StaffId, string.Empty),
            m.Status == DocumentStatus.Voided ? "voided" : "posted",
            m.Status == DocumentStatus.Voided && m.VoidedAtUtc is { } vAt
                ? new DocumentVoidDto(vAt, m.VoidedByName ?? string.Empty, m.VoidReason ?? string.Empty, CashBackOf(m), null)
                : null,
            m.MoneyAccountId, m.MoneyAccountName, m.ToMoneyAccountId, m.ToMoneyAccountName,
            m.ApprovedByName)).ToList();
    }

    /// <summary>
    /// Any kind not matched earlier maps to "bank_withdrawal". The other names match ListAsync's
    /// kind filter, so a returned kind can be fed back as a filter.
    /// </summary>
    public static string KindOf(CashMovementKind kind) =>
        kind == CashMovementKind.Expense ? "expense" :
        kind == CashMovementKind.BankDeposit ? "bank_deposit" :
        kind == CashMovementKind.MoneyTransfer ? "money_transfer" :
        kind == CashMovementKind.OwnerDrawing ? OwnerDrawingType :
        kind == CashMovementKind.OwnerCapital ? OwnerCapitalType :
        "bank_withdrawal";

    /// <summary>
    /// The cash figure a void of this movement reports: its amount when it moved cash, negated for
    /// owner capital and bank withdrawals; zero for any other tender.
    /// </summary>
    public static decimal CashBackOf(CashMovement m) =>
        m.Tender == Tender.Cash ? (m.Kind is CashMovementKind.OwnerCapital or CashMovementKind.BankWithdrawal ? -m.Amount : m.Amount) : 0m;

    /// <summary>The latest business date the books are closed through; null while nothing is closed.</summary>
    public async Task<PeriodLockDto> PeriodLockAsync(CancellationToken ct) =>
        new(await _db.StoreSettings.AsNoTracking().Select(s => s.BooksClosedThrough).SingleAsync(ct));

    /// <summary>
    /// Moves the closed-books line. Needs period.lock and a reason; the date must be a past
    /// business date, and null reopens. The change is audited as a close, or as a reopen when the
    /// line moves back.
    /// </summary>
    public async Task<PeriodLockDto> SetPeriodLockAsync(Actor actor, PeriodLockRequest r, CancellationToken ct)
    {
        // The permission and reason are checked before the date, and nothing is written until all
        // of these pass.
        actor.Require("period.lock");
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new DomainException("period.reason_required", "Say why (e.g. March accounts sent to the accountant).");
        // The date is compared against the clock's business date. If today is day D, then D and
        // any later day are refused, D minus one is accepted, and null skips the check.
        var today = _clock.BusinessDate(_clock.UtcNow);
        if (r.ClosedThrough is { } d && d >= today)
            throw new DomainException("period.not_past", "Only past days can be closed; today's sales are still being posted.");

        await _uow.WriteAsync(async () =>
        {
            // The settings row is read tracked, so the changed date is saved when the write
            // completes.
            var settings = await _db.StoreSettings.SingleAsync(ct);
            var before = settings.BooksClosedThrough;
            settings.BooksClosedThrough = r.ClosedThrough;
            // Moving the line forward or keeping it is audited as a close, and moving it back or
            // clearing it as a reopen. With a line at day 10, setting day 5 is a reopen; with no
            // line, setting day 5 is a close.
            _audit.Record(actor, actor.TenantId,
                r.ClosedThrough is { } closed && (before is null || closed >= before.Value) ? "period.close" : "period.reopen",
                "store_settings", settings.BranchId,
                new { ClosedThrough = before }, new { ClosedThrough = r.ClosedThrough }, r.Reason.Trim());
            return true;
        }, ct);
        // The returned date is re-read after the write rather than echoed from the request.
        return await PeriodLockAsync(ct);
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as null rather than as an empty string.
    /// </summary>
    private static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Formatting uses the invariant culture with two decimals and thousands separators, so 125000
    /// prints as "125,000.00" whatever the server's locale.
    /// </summary>
    private static string Rs(decimal amount) =>
        amount.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// This builds the same validation error shape used elsewhere here, with the message keyed by
    /// the field that caused it.
    /// </summary>
    private static DomainException Field(string field, string message) =>
        new("validation.failed", "Please correct the highlighted fields.",
            new Dictionary<string, object> { [field] = message });
}
