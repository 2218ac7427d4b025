/*
 * Sets the date through which the books are closed, or reopens them. The dialog's fields become a
 * PeriodLockRequest that is sent to the store API. The date field is pre-filled from the current
 * lock, and it is validated only when Reopen is unchecked.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Closes the day's books up to a date — and reopens them.</summary>
public sealed partial class PeriodLockDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly DateOnly? _current;

    [ObservableProperty]
    private string _closedThrough;

    [ObservableProperty]
    private bool _reopen;

    [ObservableProperty]
    private string _reason = string.Empty;

    public PeriodLockDialogViewModel(StoreApi api, DateOnly? current)
    {
        _api = api;
        _current = current;
        // Uses the same dd-MM-yyyy pattern as CurrentText, and stays empty when no period is
        // closed.
        _closedThrough = current?.ToString("dd-MM-yyyy") ?? string.Empty;
    }

    public override string Title => "Close the books";
    public override double Width => 480;

    public string CurrentText => _current is { } d
        ? $"The books are closed through {d:dd-MM-yyyy}."
        : "No period is closed.";

    public PeriodLockDto? Saved { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Stays null when Reopen is checked, so the request carries no date and the typed text is
        // ignored, even if it is unparseable.
        DateOnly? date = null;
        if (!Reopen)
        {
            if (Parse.Date(ClosedThrough) is not { } d)
            {
                Error = "Enter the last day to close, e.g. 31-08-2026.";
                return;
            }
            date = d;
        }
        // Reason is sent in both modes, even when empty. Saved is filled before Complete runs, and
        // only when TryAsync reports success.
        if (await TryAsync(async () => Saved = await _api.SetPeriodLockAsync(new PeriodLockRequest(date, Reason))))
        {
            Complete();
        }
    }
}
