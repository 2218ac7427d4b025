/*
 * Backs the day book page, which shows the journal entries posted on a chosen date, the trial
 * balance, the current period lock and the register's shift. Each command opens a dialog through
 * the shell. When the dialog posts something, the command shows a toast and calls LoadAsync so the
 * page shows the change. Setting Date triggers a reload. The shift is read from the shell, so
 * LoadAsync refreshes the shell's status before raising the change for Shift.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The day's ledger made readable — every posted entry, etched in order,
/// and the shift this register holds open.
/// </summary>
public sealed partial class DayBookViewModel : PageViewModel
{
    private readonly PriveLio.Desktop.Services.StoreApi _api;
    private readonly Desktop.Services.Session _session;
    public DayBookViewModel(ShellViewModel shell, Desktop.Services.StoreApi api,
        Desktop.Services.Session session) : base(shell)
    {
        _api = api;
        _session = session;
        Entries = new ObservableCollection<JournalEntryDto>();
        // Sets the backing field rather than Date, so OnDateChanged does not run and the
        // constructor starts no load.
        _date = _session.Store.BusinessDate;
    }

    public override string Title => "Day book";
    public override string Subtitle => $"{Date:dddd d MMMM yyyy} · {_session.Counter.Name}";

    public ObservableCollection<JournalEntryDto> Entries { get; }

    public Contracts.V1.ShiftDto Shift => Shell.Shift;
    public bool CanSpend => _session.Can("expense.post");
    public bool CanLock => _session.Can("period.lock");

    /// <summary>
    /// Closes the books through a date, or opens them again, and names the result.
    /// </summary>
    [RelayCommand]
    private async Task PeriodLockAsync()
    {
        var dialog = new PeriodLockDialogViewModel(_api, ClosedThrough);
        // The lock is applied only when the dialog returns true and has a Saved result; a null
        // ClosedThrough in that result means the books were reopened.
        if (await Shell.ShowDialogAsync(dialog) && dialog.Saved is { } saved)
        {
            ClosedThrough = saved.ClosedThrough;
            Shell.Notify(saved.ClosedThrough is { } d
                ? $"Books closed through {d:dd-MM-yyyy}."
                : "The books are open again.", ToastKind.Success);
        }
    }

    /// <summary>The date the books are closed through, if any.</summary>
    [ObservableProperty]
    private DateOnly? _closedThrough;
    public string LockText => ClosedThrough is { } d ? $"Books closed through {d:dd-MM-yyyy}" : string.Empty;
    /// <summary>
    /// LockText is computed from ClosedThrough and has no change event of its own, so one is raised
    /// here each time the lock date changes.
    /// </summary>
    partial void OnClosedThroughChanged(DateOnly? value) => OnPropertyChanged(nameof(LockText));

    /// <summary>A money movement for the day — paid out and recorded against a category, at this counter.</summary>
    [RelayCommand]
    private async Task ExpenseAsync()
    {
        var dialog = new ExpenseDialogViewModel(_api, _session.Counter.Id, _session.Store);
        await dialog.LoadAsync();
        if (await Shell.ShowDialogAsync(dialog)
            && dialog.Posted is { } movement)
        {
            Shell.Notify($"{movement.Number}: {movement.CategoryName} Rs {movement.Amount:#,##0.00} recorded.", ToastKind.Success);
            await LoadAsync();
        }
        else if (dialog.DraftSaved is not null)
        {
            Shell.Notify("Draft saved on the store server; finish it from Expenses › Drafts. Nothing is posted yet.", ToastKind.Success);
        }
    }

    /// <summary>A cash transfer, posted through its dialog.</summary>
    [RelayCommand]
    private async Task CashTransferAsync()
    {
        var dialog = CashTransferDialogViewModel.For(Shell, _api, _session);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } movement)
        {
            Shell.Notify($"{movement.Number}: Rs {movement.Amount:#,##0.00} {CashTransferDialogViewModel.Done(movement)}", ToastKind.Success);
            await LoadAsync();
        }
    }

    [ObservableProperty] private DateOnly _date;
    /// <summary>
    /// The reload runs without being awaited, and Subtitle is raised because its text includes
    /// Date.
    /// </summary>
    partial void OnDateChanged(DateOnly value) { OnPropertyChanged(nameof(Subtitle)); _ = LoadAsync(); }

    [ObservableProperty] private TrialBalanceDto? _trialBalance;
    [ObservableProperty] private ShiftDto? _lastClosed;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // The shell status must be refreshed first so that bindings reading Shift see the shell's
        // new shift.
        await Shell.RefreshStatusAsync();
        OnPropertyChanged(nameof(Shift));
        var page = await _api.JournalAsync(Date);
        // Replaces the list with the items of the page returned for the date.
        Entries.Clear();
        foreach (var entry in page.Items)
        {
            Entries.Add(entry);
        }
        // Without the "accounting.view" right, TrialBalance is not fetched and keeps its previous
        // value.
        if (_session.Can("accounting.view"))
        {
            TrialBalance = await _api.TrialBalanceAsync();
        }
        ClosedThrough = (await _api.PeriodLockAsync()).ClosedThrough;
    });

    /// <summary>
    /// The parameter is a day count, so "-1" moves to the previous day and "1" to the next; a
    /// non-numeric value makes int.Parse throw.
    /// </summary>
    [RelayCommand] private void ShiftDay(string days) => Date = Date.AddDays(int.Parse(days));

    /// <summary>Open the register — the opening count dialog, floated from the store's default, not from zero.</summary>
    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        var dialog = new OpenShiftDialogViewModel(_api, _session.Counter, _session.Store.Cash?.OpeningFloatDefault, _session.Store.OpeningHours);
        if (await Shell.ShowDialogAsync(dialog))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        if (Shell.Shift is not { } shift)
        {
            return;
        }
        // Settlement: a register cannot close over held bills no one has finished.
        if (!await HeldBillActions.SettleBeforeCloseAsync(Shell, _api, _session, shift.CounterId))
        {
            return;
        }
        var dialog = new CloseShiftDialogViewModel(_api, shift, _session.Store.Cash);
        // The expected totals are loaded before the dialog opens.
        await dialog.LoadExpectedAsync();
        await Shell.ShowDialogAsync(dialog);
        // Checks the dialog's Closed result rather than the dialog's return value, so LastClosed
        // is set and the page reloads only when a closed shift came back.
        if (dialog.Closed is { } closed)
        {
            LastClosed = closed;
            await LoadAsync();
        }
    }
}
