/*
 * Collects an owner's drawing or capital injection (amount, whether it goes through this counter's
 * drawer or a chosen account, reference and notes) and posts it once through
 * StoreApi.PostOwnerCashAsync. The mode string, "drawing" or "capital", drives the Took/PutIn
 * pair, the captions and the confirm text, all re-raised when it changes. ThroughDrawer and
 * ThroughAccount are one flag seen two ways. On success the result is kept in Posted for the
 * caller and the dialog completes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Owner money into or out of the counter, from its own dialog rather than from a reason a
/// cashier had to choose. Drawings and capital are neither an expense nor a sale, and
/// through the till the drawer it names — this counter's — is expected on a line of its own.
/// </summary>
public sealed partial class OwnerCashDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly Guid _counterId;
    /// <summary>
    /// Fixed for the dialog's life, so every confirm from one dialog, including a retry after a
    /// failed post, sends the same command id.
    /// </summary>
    private readonly Guid _commandId;

    public OwnerCashDialogViewModel(StoreApi api, Guid counterId, StoreInfoDto store, string mode)
    {
        _api = api;
        _counterId = counterId;
        _commandId = Guid.NewGuid();
        // Writing the backing fields directly sets the starting mode and the drawer choice without
        // raising change notifications.
        this.mode = mode;
        throughDrawer = true;
        Account = new MoneyAccountChoice(store);
        Account.Of(MoneyAccountKindDto.Bank, MoneyAccountKindDto.EasyPaisa, MoneyAccountKindDto.JazzCash);
    }

    public override string Title => "The owner's own cash";
    public override double Width => 540;

    public bool Took
    {
        get => Mode == "drawing";
        // Only a true value writes, so the radio button being unchecked never changes the mode;
        // the one being checked does.
        set { if (value) Mode = "drawing"; }
    }

    public bool PutIn
    {
        get => Mode == "capital";
        set { if (value) Mode = "capital"; }
    }

    public bool ThroughAccount
    {
        // No field of its own; its change notification comes from the NotifyPropertyChangedFor on
        // throughDrawer.
        get => !ThroughDrawer;
        set => ThroughDrawer = !value;
    }

    public MoneyAccountChoice Account { get; }
    public bool CanUseAccount => Account.Any;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Took), nameof(PutIn), nameof(ThroughCaption), nameof(Note), nameof(ConfirmText))]
    private string mode;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ThroughAccount), nameof(Note))]
    private bool throughDrawer;
    [ObservableProperty] private string amount = "";
    [ObservableProperty] private string reference = "";
    [ObservableProperty] private string notes = "";

    public string ThroughCaption => Took ? "Taken from" : "Put into";

    public string Note
    {
        get
        {
            var effect = Took
                ? "Booked as the owner's drawings (3200), not an expense: it never lowers the profit."
                : "Booked as capital the owner put in (3000 Owner's equity), not a sale: it never raises the profit.";
            // The drawer sentence is added only when the cash goes through the drawer.
            return effect + (ThroughDrawer
                ? " The drawer is this counter's: its shift close expects it, on a line of its own."
                : "");
        }
    }

    public string ConfirmText => Took ? "Record: owner took cash" : "Record: owner put in cash";

    /// <summary>The posted movement, for the dialog's caller to print its docket.</summary>
    public CashMovementDto? Posted { get; private set; }

    /// <summary>
    /// Only kind "owner_capital" reads as money put in; any other kind reads as taken. A null
    /// MoneyAccount is worded as "the drawer".
    /// </summary>
    public static string Done(CashMovementDto posted) => posted.Kind == "owner_capital"
        ? "the owner put Rs " + Fmt.Money(posted.Amount) + " into " + (posted.MoneyAccount ?? "the drawer") + "."
        : "the owner took Rs " + Fmt.Money(posted.Amount) + " from " + (posted.MoneyAccount ?? "the drawer") + ".";

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // An unparseable amount, zero or a negative value stops here, and nothing is posted.
        if (Parse.Decimal(Amount) is not { } amount || amount <= 0)
        {
            Error = "Enter the amount.";
            return;
        }
        Guid? account = null;
        // An account is required only when the cash does not go through the drawer.
        if (!ThroughDrawer)
        {
            if (Account.Id is not { } chosen)
            {
                Error = "Choose the bank or wallet account.";
                return;
            }
            account = chosen;
        }

        // Exactly one of counter id and account is sent, chosen by ThroughDrawer; blank reference
        // or notes go as null, others trimmed. The dialog completes only when TryAsync reports
        // success; otherwise it stays open.
        if (await TryAsync(async () => Posted = await _api.PostOwnerCashAsync(new PostOwnerCashRequest(_commandId,
                Mode, amount, ThroughDrawer ? _counterId : null, account,
                string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim(),
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()))))
            Complete();
    }
}
