/*
 * Records one movement of money for a counter, chosen by the Mode string: a deposit from the
 * drawer into a shop account, a withdrawal from an account into the drawer, or a transfer between
 * two shop accounts. The option booleans, captions and notes are all derived from Mode, and
 * changing Amount refreshes the approval note. Confirming checks the input and posts the request
 * once. If that post is refused in a way ManagerApproval.Lendable accepts for "cash_move" and an
 * approval callback was given, a manager is asked and the same request is posted again with the
 * approval id.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Cash moving between the drawer and the bank — one screen for all three ways.</summary>
public sealed partial class CashTransferDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly Guid _counterId;
    /// <summary>
    /// Created once per dialog, so the retry after approval carries the same command id as the
    /// refused post.
    /// </summary>
    private readonly Guid _commandId = Guid.NewGuid();
    private readonly Func<PostCashTransferRequest, string, Task<Guid?>>? _askManager;
    private readonly bool _mayMoveLarge;
    /// <summary>
    /// Null when the store has no Cash settings or no limit; ApprovalNote is then always null.
    /// </summary>
    private readonly decimal? _approvalFrom;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToBank), nameof(FromBank), nameof(Between),
        nameof(AccountCaption), nameof(ShowsAccount), nameof(DrawerNote))]
    private string _mode = "deposit";

    [ObservableProperty]
    private string _amount = string.Empty;

    [ObservableProperty]
    private string _reference = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>The shop's rule, spelled out only where this entry would be turned back.</summary>
    public string? ApprovalNote
    {
        get {
            // Example: with a limit of 50000 and no cash.move_large permission, an amount of
            // "60000" shows the note, while "40000" or text that does not parse gives null.
            if (_approvalFrom is not { } limit || _mayMoveLarge || Parse.Decimal(Amount) is not { } value || value < limit) {
                return null;
            }
            return $"This shop asks for a manager's approval from Rs {limit:#,##0.##}: a manager will be asked for their PIN before it is recorded.";
        }
    }

    public CashTransferDialogViewModel(StoreApi api, Guid counterId, StoreInfoDto store,
        Func<PostCashTransferRequest, string, Task<Guid?>>? askManager, bool mayMoveLarge)
    {
        _api = api;
        _counterId = counterId;
        _askManager = askManager;
        _mayMoveLarge = mayMoveLarge;
        _approvalFrom = store.Cash?.TransferApprovalFrom;
        // Both pickers offer the same kinds. Moving between accounts needs more than one option,
        // since a transfer needs two different accounts.
        MoneyAccountKindDto[] kinds = [MoneyAccountKindDto.Bank, MoneyAccountKindDto.CardSettlement, MoneyAccountKindDto.EasyPaisa, MoneyAccountKindDto.JazzCash];
        Account = new MoneyAccountChoice(store);
        Account.Of(kinds);
        To = new MoneyAccountChoice(store);
        To.Of(kinds);
        CanMoveBetween = Account.Options.Count > 1;
    }

    /// <summary>
    /// The callback returns the approval's Id, or null when ManagerApproval gives back nothing. The
    /// last argument tells the dialog whether this session already holds the large-move permission.
    /// </summary>
    public static CashTransferDialogViewModel For(ShellViewModel shell, StoreApi api, Session session) =>
        new(api, session.Counter.Id, session.Store, async (request, what) =>
            (await ManagerApproval.AskAsync(shell, api, new CreateApprovalRequest(
                "cash_move", ["cash.move_large"], Guid.Empty, string.Empty,
                CashTransfer: request), what))?.Id,
            session.Can("cash.move_large"));

    public override string Title => "Cash and the bank";
    public override double Width => 520;

    // One screen, three ways money can move.
    public bool ToBank { get => Mode == "deposit"; set => Mode = value ? "deposit" : Mode == "deposit" ? "withdrawal" : Mode; }
    public bool FromBank { get => Mode == "withdrawal"; set => Mode = value ? "withdrawal" : Mode == "withdrawal" ? "deposit" : Mode; }
    public bool Between { get => Mode == "transfer"; set { if (value) Mode = "transfer"; } }

    public MoneyAccountChoice Account { get; }
    public MoneyAccountChoice To { get; }
    public bool ShowsAccount => Between ? Account.Any : Account.Shown;
    public bool CanMoveBetween { get; }

    public string AccountCaption => Mode switch { "deposit" => "Into", "withdrawal" => "Out of", _ => "From" };
    public string DrawerNote => Between
        ? "Nothing passes through a drawer: the money leaves one of the shop's accounts and arrives in the other, e.g. a wallet emptied into the bank."
        : "The drawer is this counter's: the cash is counted at its shift close.";

    public CashMovementDto? Posted { get; private set; }

    public static string Done(CashMovementDto posted) => posted.Kind switch
    {
        "bank_deposit" => posted.MoneyAccount is { } account
            ? $"taken from the drawer to {account}."
            : $"taken from the drawer to the bank.",
        "money_transfer" => $"moved: {AccountDocs.Direction(posted)}.",
        _ => posted.MoneyAccount is { } account ? $"brought from {account} into the drawer."
            : "brought from the bank into the drawer.",
    };

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Amounts that do not parse, are zero or are negative are rejected before anything is
        // sent.
        if (Parse.Decimal(Amount) is not { } value || value <= 0)
        {
            Error = "Enter the amount.";
            return;
        }
        if (Between && (Account.Selected is null || To.Selected is null || Account.Selected.Id == To.Selected.Id))
        {
            Error = "Choose two different accounts: where the money leaves and where it arrives.";
            return;
        }
        // The destination account is sent only for transfers.
        var request = new PostCashTransferRequest(_commandId, Mode, value, _counterId,
            string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim(),
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
            Account.Id, Between ? To.Id : null);
        ApiException? needsManager = null;
        // The exception is kept here only when a callback exists and Lendable matches it for
        // "cash_move". Any other exception is left to TryAsync, and the method returns when
        // TryAsync reports false.
        if (!await TryAsync(async () =>
        {
            try { Posted = await _api.PostCashTransferAsync(request); }
            catch (ApiException exception) when (_askManager is not null && ManagerApproval.Lendable(exception, "cash_move") is not null)
            {
                needsManager = exception;
            }
        }))
        {
            return;
        }
        if (needsManager is null)
        {
            Complete();
            return;
        }
        // If no approval comes back, the original refusal's message is shown.
        if (await _askManager!(request, What(request)) is not { } approval)
        {
            Error = needsManager.Message;
            return;
        }
        if (await TryAsync(async () => Posted = await _api.PostCashTransferAsync(request with { ApprovalId = approval })))
        {
            Complete();
        }
    }

    /// <summary>
    /// Example: a deposit of 60000 reads "Rs 60,000.00 from this counter's drawer into" followed by
    /// the selected account's text, or "the bank" when none is selected.
    /// </summary>
    private string What(PostCashTransferRequest r) => $"Rs {r.Amount:#,##0.00} " + r.Kind switch
    {
        "deposit" => $"from this counter's drawer into {Account.Selected?.Text ?? "the bank"}",
        "withdrawal" => $"from {Account.Selected?.Text ?? "the bank"} into this counter's drawer",
        _ => $"from {Account.Selected?.Text} to {To.Selected?.Text}",
    };

    /// <summary>
    /// ApprovalNote depends on Amount, so it is raised here, or the note would not follow typing.
    /// </summary>
    partial void OnAmountChanged(string value) => OnPropertyChanged(nameof(ApprovalNote));
}
