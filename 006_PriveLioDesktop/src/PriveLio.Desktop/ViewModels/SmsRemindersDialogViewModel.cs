/*
 * Drives the SMS reminder dialog in two shapes. With no customer, it lists the debtors the preview
 * returns for an overdue-days threshold, for ticking. With a customer, it shows a single sentence
 * about that customer. LoadAsync fetches the preview and the reminder log, rebuilds Rows and Log,
 * then recounts ticks; each list row is handed Recount. ConfirmAsync gathers the sendable ids and
 * posts them under _command, which is renewed only after a failed send. SmsLogRow formats one log
 * entry for display.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// SMS payment reminders: either the list of customers who owe, to tick and send, or a single
/// customer's reminder, with the log of reminders already requested. The command id is kept
/// until a send fails, so the server can tell a repeat of the same send from a new one.
/// </summary>
public sealed partial class SmsRemindersDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly CustomerDto? _customer;

    public SmsRemindersDialogViewModel(StoreApi api, Session session, CustomerDto? customer = null)
    {
        _api = api;
        _session = session;
        _customer = customer;
    }

    public override string Title => _customer is null
        ? "SMS payment reminders"
        : "Send a reminder to " + _customer.Name;

    // One customer's dialog is three lines; the list's is a table, so it is wider.
    public override double Width => _customer is null ? 760 : 560;
    /// <summary>
    /// Both flags follow from whether a customer was given, so they never change during the
    /// dialog's life.
    /// </summary>
    public bool IsList => _customer is null;
    public bool IsSingle => _customer is not null;

    public ObservableCollection<SmsReminderRow> Rows { get; } = [];
    public ObservableCollection<SmsLogRow> Log { get; } = [];
    [ObservableProperty] private string overdueDays = "30";
    /// <summary>
    /// Holds the preview's not-ready reason, and is null when the preview reports ready.
    /// </summary>
    [ObservableProperty] private string? notReady;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ConfirmText))] private int tickedCount;
    [ObservableProperty] private string tab = "send";
    /// <summary>
    /// Radio-style pair: only checking a tab writes Tab, and OnTabChanged re-raises both flags.
    /// </summary>
    public bool IsSendTab { get => Tab == "send"; set { if (value) Tab = "send"; } }
    public bool IsLogTab { get => Tab == "log"; set { if (value) Tab = "log"; } }

    partial void OnTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsSendTab));
        OnPropertyChanged(nameof(IsLogTab));
    }

    [ObservableProperty] private string? singleText;
    [ObservableProperty] private bool singleCanSend;

    /// <summary>
    /// Not readonly: a failed send replaces it, so the next attempt goes out as a new send rather
    /// than a repeat.
    /// </summary>
    private Guid _command = Guid.NewGuid();

    /// <summary>
    /// For example, 0 ticked gives "Send reminders", 1 gives "Send 1 reminder", and 3 gives "Send 3
    /// reminders".
    /// </summary>
    public string ConfirmText => IsSingle
        ? "Send reminder"
        : TickedCount == 0 ? "Send reminders" : $"Send {TickedCount} {(TickedCount == 1 ? "reminder" : "reminders")}";

    public string Explain
    {
        get
        {
            var sms = _session.Store.SmsReminders;
            // A MinDaysBetween of 7 reads "in 7 days"; 1, 0 or no settings read "a day".
            var cooldown = sms is { MinDaysBetween: > 1 } ? $"in {sms.MinDaysBetween} days" : "a day";
            return "Sent from this store PC through the shop's own SendPK account: the customer's "
                   + $"mobile number goes to SendPK and nowhere else. At most one reminder a customer {cooldown}; "
                   + "customers marked No SMS are never sent one.";
        }
    }

    public SmsRemindersQueuedDto? Queued { get; private set; }
    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// The empty-list message applies only in list mode, since single mode never fills Rows.
    /// </summary>
    public bool ShowEmptyList => IsList && !HasRows;

    public async Task LoadAsync()
    {
        await TryAsync(async () =>
        {
            // Single mode sends 0 days. NumberStyles.None accepts only plain digits after
            // trimming, so "-5", "1,000" or an overflowing number fall back to 30.
            int days = IsSingle
                ? 0
                : int.TryParse(OverdueDays.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var numberOfDays)
                    ? numberOfDays
                    : 30;
            var preview = await _api.SmsReminderPreviewAsync(days, _customer?.Id);
            NotReady = preview.Ready ? null : preview.NotReadyReason;
            Rows.Clear();
            if (IsSingle)
            {
                // Three outcomes: customer missing from the preview, sendable, or not sendable
                // with the server's reason. For example, Owes 1500 and OverdueDays 1 give "A
                // reminder of Rs 1,500.00 (1 day overdue) to …".
                var found = preview.Customers.FirstOrDefault(c => c.CustomerId == _customer!.Id);
                (bool Can, string Text) single = found is null
                    ? (false, _customer!.Name + " cannot be found.")
                    : found.CanSend
                        ? (true, $"A reminder of Rs {found.Owes:#,##0.00} ({found.OverdueDays} {(found.OverdueDays == 1 ? "day" : "days")} overdue) to {found.MobileMasked}.")
                        : (false, found.Name + " " + found.Reason + ".");
                SingleCanSend = single.Can;
                SingleText = single.Text;
            }
            else
            {
                // Rows are filled only in list mode.
                foreach (var candidate in preview.Customers)
                    Rows.Add(new SmsReminderRow(candidate, Recount));
            }

            Log.Clear();
            foreach (var reminder in (await _api.SmsReminderLogAsync(_customer?.Id, 1, 30)).Items)
                Log.Add(new SmsLogRow(reminder));
        });
        // These run after TryAsync whether or not the load succeeded, so the count and the
        // empty-list flag match whatever Rows now hold.
        Recount();
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowEmptyList));
    }

    /// <summary>
    /// A ticked row that cannot be sent is not counted.
    /// </summary>
    private void Recount() => TickedCount = Rows.Count(r => r.IsChecked && r.CanSend);

    [RelayCommand]
    private Task ShowAsync() => LoadAsync();

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        List<Guid> ids;
        if (!IsSingle)
            ids = Rows.Where(r => r.IsChecked && r.CanSend).Select(r => r.Candidate.CustomerId).ToList();
        else if (!SingleCanSend)
            ids = [];
        else
            ids = [_customer!.Id];
        if (ids.Count == 0)
        {
            // In single mode the error repeats SingleText, which already says why no reminder can
            // go.
            Error = IsSingle ? SingleText : "Tick at least one customer who can be sent a reminder.";
            return;
        }

        // On failure the command id is renewed; on success the dialog completes and Queued holds
        // the server's answer.
        if (await TryAsync(async () =>
                Queued = await _api.SendSmsRemindersAsync(new SendSmsRemindersRequest(_command, ids))))
            Complete();
        else
            _command = Guid.NewGuid();
    }
}

/// <summary>One reminder in the log — who it reached, when, and how it went.</summary>
public sealed record SmsLogRow(SmsReminderDto Reminder)
{
    /// <summary>
    /// Shifts the UTC request time forward five hours, then formats it as day-month-year with a
    /// 24-hour clock.
    /// </summary>
    public string When => Reminder.RequestedAtUtc.AddHours(5).ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any status other than "sent" or "failed" shows as waiting.
    /// </summary>
    public string StateText => Reminder.Status switch
    {
        "sent" => "Sent",
        "failed" => "Not sent",
        _ => "Waiting",
    };

    public string StateTone => Reminder.Status switch
    {
        "sent" => "success",
        "failed" => "danger",
        _ => "warning",
    };

    public string Detail
    {
        get
        {
            var detail = $"Rs {Reminder.AmountDue:#,##0.00} · {Reminder.MobileMasked} · by {Reminder.RequestedBy}";
            // The provider id is appended only when the reminder has one.
            return Reminder.ProviderId is null ? detail : detail + " · SendPK ID " + Reminder.ProviderId;
        }
    }

    /// <summary>
    /// Sent reminders show no note; the others show their failure text, which may itself be null.
    /// </summary>
    public string? Note => Reminder.Status == "sent" ? null : Reminder.Failure;
}
