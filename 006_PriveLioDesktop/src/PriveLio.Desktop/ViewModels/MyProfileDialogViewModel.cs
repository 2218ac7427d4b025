/*
 * Lets the signed-in staff member change their own password, which completes the dialog, or set or
 * clear their PIN, which keeps the dialog open and refreshes the PIN status shown. LoadPinAsync
 * fills that status, and each command clears Error before making its server call through TryAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The signed-in person's own password and sign-in PIN.</summary>
public sealed partial class MyProfileDialogViewModel(StoreApi api, Session session) : DialogViewModel
{
    public override string Title => "My profile";

    public string Who => session.Staff.DisplayName;

    public string Current { get; set; } = string.Empty;
    public string New { get; set; } = string.Empty;
    public string Again { get; set; } = string.Empty;
    public string NewPin { get; set; } = string.Empty;
    public string NewPinAgain { get; set; } = string.Empty;
    public string PinPassword { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinText))]
    private PinStatusDto? _pin;

    /// <summary>
    /// There are three states: no PIN, a PIN locked until a time still in the future, or a PIN that
    /// can be used; a lock time already past counts as usable.
    /// </summary>
    public string PinText => Pin is not { HasPin: true } ? "No PIN: you sign in with your password."
        : Pin.LockedUntilUtc is { } locked && locked > DateTime.UtcNow ? $"Your PIN is locked until {Fmt.LocalTime(locked)}."
        : "You can sign in at a till with your PIN.";

    /// <summary>The password change, once made.</summary>
    public PasswordChangedDto? Changed { get; private set; }

    public Task LoadPinAsync() => TryAsync(async () => Pin = await api.MyPinAsync());

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        Error = null;
        // Only emptiness and agreement with the repeat are checked here; the current password goes
        // to the store to judge.
        if (New.Length == 0) { Error = "Type a new password."; return; }
        if (New != Again) { Error = "The two new passwords are different."; return; }
        // The dialog completes only when the call succeeds, leaving Changed set for the caller.
        if (await TryAsync(async () => Changed = await api.ChangeMyPasswordAsync(new ChangeMyPasswordRequest(Current, New))))
            Complete();
    }

    [RelayCommand]
    private async Task SetPinAsync()
    {
        Error = null;
        if (NewPin.Length == 0) { Error = "Type a new PIN."; return; }
        if (NewPin != NewPinAgain) { Error = "The two PINs are different."; return; }
        // Setting a PIN also needs the password; the returned status replaces Pin and the dialog
        // stays open.
        await TryAsync(async () => Pin = await api.SetMyPinAsync(new SetPinRequest(PinPassword, NewPin)));
    }

    [RelayCommand]
    private Task ClearPinAsync() => TryAsync(async () => Pin = await api.ClearMyPinAsync());
}
