/*
 * Shows card and wallet payments taken through an online gateway as a page of rows and lets a
 * manager act on them. OnlinePaymentsViewModel loads a list, optionally limited to payments
 * needing attention, and wraps each one in an OnlinePaymentRow, which turns the intent's status
 * and references into display text and button flags. Row commands call StoreApi and reload the
 * list when RunAsync reports success. Recording an outside refund first runs
 * RefundOutsideDialogViewModel to collect a reference. Using a payment on this till hands it to a
 * new, empty saved cart and opens the POS page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed class OnlinePaymentRow
{
    public OnlinePaymentRow(PaymentIntentDto intent, bool canManage)
    {
        this.canManage = canManage;
        this.Intent = intent;
    }

    public PaymentIntentDto Intent { get; }

    /// <summary>
    /// An amount of 1234.5 renders as "Rs 1,234.50 · " followed by the tender name.
    /// </summary>
    public string AmountText => $"Rs {this.Intent.Amount:#,##0.00} · {Fmt.Tender(this.Intent.Tender)}";
    public string WhenText => $"{this.Intent.CreatedAtUtc.ToLocalTime():dd-MM-yyyy HH:mm} · {this.Intent.CounterCode ?? "till"} · {this.Intent.CreatedBy}";

    public string GatewayText => GatewayProviders.ShortName(this.Intent.Provider) + (this.Intent.IsTest ? " · no real money" : string.Empty);

    /// <summary>
    /// A pending cancel request overrides the status label.
    /// </summary>
    public string StatusText => this.Intent.CancelRequested ? "Cancel not confirmed" : PaymentIntents.Label(this.Intent.Status);

    /// <summary>
    /// A Paid intent with no SaleId means money was taken with no bill, so it is shown as danger
    /// rather than success.
    /// </summary>
    public string StatusTone => this.Intent.Status switch
    {
        PaymentIntentStatusDto.Paid => this.Intent.SaleId.HasValue ? "success" : "danger",
        PaymentIntentStatusDto.Refunded => "info",
        PaymentIntentStatusDto.AwaitingCustomer or PaymentIntentStatusDto.Created => "warning",
        _ => "muted",
    };

    /// <summary>
    /// The checks run in order: a bill number wins, then a refund, then a bare gateway reference,
    /// and the intent's message is the fallback.
    /// </summary>
    public string DetailText => this.Intent is not { } intent ? this.Intent.Message
        : intent.SaleNumber is { } bill ? $"Bill {bill} · ref {this.Intent.ProviderReference}"
        : intent.Status == PaymentIntentStatusDto.Refunded
            ? $"Refunded outside PriveLio · ref {this.Intent.RefundReference} · by {this.Intent.RefundedBy}"
        : intent.ProviderReference is { } reference ? $"Gateway ref {reference} · no bill"
        : this.Intent.Message;

    public string Attention => this.Intent.Attention;

    private readonly bool canManage;

    /// <summary>
    /// Settling needs manage rights and a Paid intent that is not yet linked to a sale.
    /// </summary>
    public bool CanSettle => this.canManage && this.Intent is { Status: PaymentIntentStatusDto.Paid } paid && !paid.SaleId.HasValue;

    public bool CanCheck => !PaymentIntents.IsFinal(this.Intent.Status);
}

public sealed partial class RefundOutsideDialogViewModel : DialogViewModel
{
    [ObservableProperty]
    private string _reference = string.Empty;
    [ObservableProperty]
    private string _note = string.Empty;

    public RefundOutsideDialogViewModel(PaymentIntentDto intent)
    {
        this.Intent = intent;
    }

    public override string Title => "Refunded outside PriveLio";
    public PaymentIntentDto Intent { get; }

    public string Message => $"Rs {this.Intent.Amount:#,##0.00} was paid by {Fmt.Tender(this.Intent.Tender)} through {GatewayProviders.Name(this.Intent.Provider)} and is on no bill. "
        + "Give it back in the gateway's merchant portal (PriveLio does not send refunds), then enter that refund's reference. Nothing is posted: the payment was never booked.";

    [RelayCommand]
    private void Confirm()
    {
        // A blank reference keeps the dialog open with an error. The note is optional.
        if (string.IsNullOrWhiteSpace(this.Reference))
        {
            this.Error = "Enter the refund's reference from the gateway's merchant portal.";
            return;
        }

        this.Complete();
    }
}

public sealed partial class OnlinePaymentsViewModel : PageViewModel
{
    private readonly StoreApi api;
    private readonly Session session;
    private readonly CartStore carts;

    public OnlinePaymentsViewModel(ShellViewModel shell, StoreApi api, Session session, CartStore carts) : base(shell)
    {
        this.api = api;
        this.session = session;
        this.carts = carts;
        this.Rows = [];
        this._attentionOnly = true;
    }

    public override string Title => "Online payments";
    public override string Subtitle => "Card and wallet payments taken through an online gateway";
    public ObservableCollection<OnlinePaymentRow> Rows { get; }

    /// <summary>
    /// Management rights are taken from the "sale.return" permission. Each row copies this value
    /// when it is built.
    /// </summary>
    public bool CanManage => this.session.Can("sale.return");

    [ObservableProperty]
    private bool _attentionOnly;

    [ObservableProperty]
    private int _attentionCount;

    /// <summary>
    /// Switching the filter updates the empty-list text and reloads without awaiting the load.
    /// </summary>
    partial void OnAttentionOnlyChanged(bool value)
    {
        this.OnPropertyChanged(nameof(EmptyText));
        _ = this.LoadAsync();
    }

    public string EmptyText => this.AttentionOnly
        ? "Nothing needs a manager: every online payment is on a bill, refunded, or ended without money."
        : "No online payment yet.";

    public override async Task LoadAsync() => await this.RunAsync(async () =>
    {
        // Only the first page of up to 100 intents is requested.
        this.Fill(await this.api.PaymentIntentsAsync(this.AttentionOnly, 1, 100));
    });

    public void Fill(PaymentIntentListDto list)
    {
        // The rows are rebuilt from scratch on every load, not merged.
        this.Rows.Clear();
        foreach (var item in list.Items)
        {
            this.Rows.Add(new OnlinePaymentRow(item, this.CanManage));
        }

        this.AttentionCount = list.AttentionCount;
    }

    [RelayCommand]
    private async Task CheckAgainAsync(OnlinePaymentRow row)
    {
        // The fetched intent is discarded. Only a successful call triggers a reload of the whole
        // list.
        if (await this.RunAsync(() => this.api.PaymentIntentAsync(row.Intent.Id)))
        {
            await this.LoadAsync();
        }
    }

    [RelayCommand]
    private async Task MarkRefundedAsync(OnlinePaymentRow row)
    {
        var dialog = new RefundOutsideDialogViewModel(row.Intent);
        if (!await this.Shell.ShowDialogAsync(dialog))
        {
            return;
        }

        // The row's Version is sent as it was when the list was loaded. A blank note is sent as
        // null, and the reference is trimmed.
        if (await this.RunAsync(() => this.api.MarkPaymentIntentRefundedAsync(row.Intent.Id, new MarkPaymentIntentRefundedRequest(dialog.Reference.Trim(), string.IsNullOrWhiteSpace(dialog.Note) ? null : dialog.Note.Trim(), row.Intent.Version))))
        {
            this.Shell.Notify($"Rs {row.Intent.Amount:#,##0.00} recorded as refunded outside PriveLio.", ToastKind.Success);
            await this.LoadAsync();
            await this.Shell.RefreshStatusAsync();
        }
    }

    [RelayCommand]
    private async Task UseOnThisTillAsync(OnlinePaymentRow row)
    {
        var cart = this.carts.LoadCurrent(this.session.Counter.Id);
        // A missing cart passes this check. A cart with lines, an attached intent or a pending
        // request blocks the action.
        if (cart is { Lines.Count: > 0 } || cart?.PaymentIntentId is not null || cart?.PendingRequest is not null)
        {
            this.Shell.Notify("This till has a bill open. Finish or hold it first, then use the payment for a new bill.", ToastKind.Warning);
            return;
        }

        // The same command id goes into the assign request and is stored as the new cart's
        // BillCommandId.
        var command = Guid.NewGuid();
        PaymentIntentDto? handed = null;
        // The assigned intent is captured inside the lambda. The cart is saved only if the call
        // succeeded and returned an intent.
        if (await this.RunAsync(async () => handed = await this.api.AssignPaymentIntentAsync(row.Intent.Id, new AssignPaymentIntentRequest(command, row.Intent.Version))) && handed is not null)
        {
            // The new cart gets a fresh id and no lines, and it takes its intent id from the
            // server's reply, not from the row.
            this.carts.SaveCurrent(this.session.Counter.Id, new CartStore.Cart(Guid.NewGuid(), null, null, [], DateTime.UtcNow, null, PaymentIntentId: handed.Id, BillCommandId: command));
            await this.Shell.NavigateAsync("pos");
        }
    }
}
