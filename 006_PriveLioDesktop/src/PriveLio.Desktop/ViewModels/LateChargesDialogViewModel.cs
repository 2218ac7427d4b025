using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One bill in the preview, ticked to begin with.
/// </summary>
public sealed partial class LateChargeRow : ObservableObject
{
    private readonly Action _changed;

    public LateChargeRow(
        LateChargeCustomerDto customer,
        LateChargeLineDto bill,
        Action changed)
    {
        _changed = changed;
        Customer = customer;
        Bill = bill;
        _isChecked = true;
    }

    public LateChargeCustomerDto Customer { get; }
    public LateChargeLineDto Bill { get; }

    public string CustomerText =>
        Customer.Code is null ? Customer.Name : Customer.Name + " · " + Customer.Code;

    public string BillText =>
        $"{Bill.BillNumber} of {Bill.BillDate:dd-MM-yyyy} · Rs {Bill.Due:#,##0.00} due";

    [ObservableProperty]
    private bool _isChecked;

    partial void OnIsCheckedChanged(bool value) => _changed();
}

/// <summary>
/// A charge already taken today, with its void button.
/// </summary>
public sealed record PostedLateChargeRow(LateChargeDto Charge)
{
    public string Text => $"{Charge.Number} · {Charge.CustomerName} · {Charge.BillNumber}";

    public bool IsVoided => Charge.Status == "voided";

    public string StateText => IsVoided ? "Voided" : "Posted";

    public string StateTone => IsVoided ? "muted" : "success";
}

/// <summary>
/// Charge the late-payment interest the shop's rule works out. The person ticks the bills to
/// charge and approves them.
/// </summary>
public sealed partial class LateChargesDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly Guid? _customerId;
    private readonly string? _customerName;

    public LateChargesDialogViewModel(
        StoreApi api,
        Session session,
        Guid? customerId = null,
        string? customerName = null)
    {
        _api = api;
        _session = session;
        _customerId = customerId;
        _customerName = customerName;
    }

    public override string Title =>
        _customerName is null ? "Late payment charges" : "Late payment charges: " + _customerName;
    public override double Width => 760;

    /// <summary>
    /// All the bills on offer, across every customer.
    /// </summary>
    public ObservableCollection<LateChargeRow> Rows { get; } = new();

    /// <summary>
    /// Charges taken today, with their voids.
    /// </summary>
    public ObservableCollection<PostedLateChargeRow> PostedToday { get; } = new();

    /// <summary>
    /// The shop's rule in plain words, or the note that there is no rule at all - the place
    /// the feature is switched on, said so the person knows where to go.
    /// </summary>
    public string RuleText
    {
        get
        {
            LateChargeSettingsDto? settings = Rules;
            return settings is { On: true }
                ? "The shop's rule: " + settings.Words + "."
                : "Late payment charges are off (Settings › Payments › Late payment charges).";
        }
    }

    public bool HasRows => Rows.Count > 0;
    public bool HasPostedToday => PostedToday.Count > 0;

    [ObservableProperty]
    private LateChargeSettingsDto? _rules;

    /// <summary>
    /// The reason typed for a void.
    /// </summary>
    [ObservableProperty]
    private string _voidReason = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfirmText))]
    private decimal _tickedTotal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfirmText))]
    private int _tickedCount;

    /// <summary>
    /// The button names the number and the total of what is about to be taken.
    /// </summary>
    public string ConfirmText => TickedCount == 0
        ? "Post charges"
        : $"Post {TickedCount} {(TickedCount == 1 ? "charge" : "charges")}, Rs {TickedTotal:#,##0.00}";

    public LateChargesPostedDto? Posted { get; private set; }

    private Guid _command = Guid.NewGuid();

    /// <summary>
    /// Fetches the bills owing and shows them, then the charges taken today, each with the
    /// void button.
    /// </summary>
    public async Task LoadAsync()
    {
        await TryAsync(async () =>
        {
            LateChargePreviewDto preview = await _api.LateChargePreviewAsync(_customerId);
            Rules = preview.Rules;
            Rows.Clear();

            foreach (LateChargeCustomerDto customer in preview.Customers)
            {
                foreach (LateChargeLineDto bill in customer.Bills)
                {
                    Rows.Add(new LateChargeRow(customer, bill, Recount));
                }
            }

            // Today's list runs to the business date, not the machine's.
            DateOnly today = _session.Store.BusinessDate;
            PostedToday.Clear();
            var posted = await _api.LateChargesAsync(_customerId, today, today);
            foreach (LateChargeDto charge in posted.Items)
            {
                PostedToday.Add(new PostedLateChargeRow(charge));
            }
        });

        Recount();
        OnPropertyChanged(nameof(RuleText));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasPostedToday));
    }

    private void Recount()
    {
        TickedCount = Rows.Count(r => r.IsChecked);
        TickedTotal = Rows.Where(r => r.IsChecked).Sum(r => r.Bill.Amount);
    }

    [RelayCommand]
    private void TickAll() => SetTicks(true);

    [RelayCommand]
    private void UntickAll() => SetTicks(false);

    private void SetTicks(bool on)
    {
        foreach (LateChargeRow row in Rows)
        {
            row.IsChecked = on;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        var picks = Rows
            .Where(r => r.IsChecked)
            .Select(r => new LateChargePickDto(r.Customer.CustomerId, r.Bill.SourceId, r.Bill.Amount))
            .ToList();

        if (picks.Count == 0)
        {
            Error = "Tick at least one bill to charge.";
            return;
        }

        if (await TryAsync(async () => Posted = await _api.PostLateChargesAsync(
                new PostLateChargesRequest(_command, picks))))
        {
            Complete();
        }
        else if (Error is not null)
        {
            // A real failure the dialog shows: retire the command so the next asking takes
            // a fresh one.
            _command = Guid.NewGuid();
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task VoidAsync(PostedLateChargeRow row)
    {
        if (row is null || row.IsVoided)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(VoidReason))
        {
            Error = $"Type why {row.Charge.Number} is voided (charged by mistake, paid on time…), then press Void.";
            return;
        }

        if (await TryAsync(async () => await _api.VoidLateChargeAsync(
                row.Charge.Id, new VoidDocumentRequest(Guid.NewGuid(), VoidReason.Trim()))))
        {
            VoidReason = string.Empty;
            // The list comes back so the voided charge shows as voided.
            await LoadAsync();
        }
    }
}
