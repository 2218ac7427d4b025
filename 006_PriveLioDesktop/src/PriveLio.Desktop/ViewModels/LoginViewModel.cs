/*
 * Drives the desktop sign-in screen. It offers password sign-in, PIN sign-in for listed staff, and
 * a forced password change when the server reports an expired password. Each command clears Error,
 * calls StoreApi, and on success passes the returned session to MainViewModel.ShowShellAsync; a
 * "device.required" error sends the user to the join screen instead. PinMode and ExpiredMode
 * decide which form is visible through ShowPinLink and ShowPassword. LoadPinOptionsAsync fills
 * PinPeople and sets CanUsePin, so PIN sign-in is offered only after it has run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private readonly StoreApi api;
    private readonly TerminalSettings settings;

    public LoginViewModel(MainViewModel main, StoreApi api, TerminalSettings settings)
    {
        this.main = main;
        this.api = api;
        this.settings = settings;
    }

    [ObservableProperty] private string _businessName = "PriveLio";
    [ObservableProperty] private string _username = string.Empty;
    /// <summary>
    /// ShowPinLink and ShowPassword are computed properties, so these attributes raise their change
    /// notifications whenever a flag they read changes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowPinLink))]
    [ObservableProperty] private bool _canUsePin;

    [NotifyPropertyChangedFor(nameof(ShowPinLink))]
    [NotifyPropertyChangedFor(nameof(ShowPassword))]
    [ObservableProperty] private bool _pinMode;

    [ObservableProperty] private PinStaffDto? _pinChoice;
    [ObservableProperty] private string _error;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Plain property with no notification. ChangeExpiredAsync sends it as the current password, so
    /// it must still hold what was typed for SubmitAsync.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    public string StoreUrl => settings.StoreUrl;

    public ObservableCollection<PinStaffDto> PinPeople { get; } = new();

    public bool ShowPinLink => CanUsePin && !PinMode && !ExpiredMode;
    public bool ShowPassword => !PinMode && !ExpiredMode;

    [NotifyPropertyChangedFor(nameof(ShowPinLink))]
    [NotifyPropertyChangedFor(nameof(ShowPassword))]
    [ObservableProperty] private bool _expiredMode;
    [ObservableProperty] private string _expiredMessage;
    public string NewPassword { get; set; } = string.Empty;
    public string NewPasswordAgain { get; set; } = string.Empty;

    [RelayCommand]
    private async Task ChangeExpiredAsync()
    {
        Error = null;
        // Only emptiness and matching are checked locally; the shop's password rules are left to
        // the server.
        if (NewPassword.Length == 0) { Error = "Type a new password."; return; }
        if (NewPassword != NewPasswordAgain) { Error = "The two new passwords are different."; return; }

        IsBusy = true;
        try
        {
            var session = await api.ChangeExpiredPasswordAsync(new ChangeExpiredPasswordRequest(
                Username, Password, NewPassword, Environment.MachineName));
            // Leaving expired mode before showing the shell returns this view to its normal form.
            ExpiredMode = false;
            await main.ShowShellAsync(session);
        }
        catch (ApiException ex) when (ex.Code == "validation.failed" && ex.Error.Details.Count > 0)
        {
            // The server's detail messages are joined with spaces into one line, skipping null or
            // empty values. For example, the details "Too short." and "Needs a digit." become "Too
            // short. Needs a digit."
            Error = string.Join(" ", ex.Error.Details.Values.Select(v => v?.ToString()).Where(v => !string.IsNullOrEmpty(v)));
        }
        catch (ApiException ex) { Error = ex.Message; }
        catch (StoreUnreachableException) { Error = "The store server is not answering. Check that the store PC is on."; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void CancelExpired()
    {
        ExpiredMode = false;
        Error = null;
    }

    public string Pin { get; set; } = string.Empty;

    public async Task LoadPinOptionsAsync()
    {
        try
        {
            var options = await api.PinSignInOptionsAsync();
            PinPeople.Clear();
            foreach (var p in options.Staff) PinPeople.Add(p);

            // PIN sign-in is offered only when the server reports it available and at least one
            // staff entry came back.
            CanUsePin = options.Available && PinPeople.Count > 0;
            // One person, not locked: pick them, so only the PIN is asked.
            PinChoice = PinPeople.Count == 1 && !PinPeople[0].Locked ? PinPeople[0] : null;
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            // Either failure just hides the PIN option, and the password form stays usable.
            CanUsePin = false;
        }
    }

    [RelayCommand]
    private void UsePin()
    {
        Error = null;
        PinMode = true;
    }

    [RelayCommand]
    private void UsePassword()
    {
        Error = null;
        PinMode = false;
    }

    [RelayCommand]
    private void ChoosePinStaff(PinStaffDto? staff)
    {
        if (staff != null) { PinChoice = staff; Error = null; }
    }

    [RelayCommand]
    private async Task PinSignInAsync()
    {
        Error = null;
        if (PinChoice == null) { Error = "Choose your name."; return; }
        // Only the length is checked here, not the characters: "123" is rejected, while "12345" is
        // sent.
        if (Pin.Length is < 4 or > 6) { Error = "Type your 4 to 6 digit PIN."; return; }

        IsBusy = true;
        try
        {
            var session = await api.PinLoginAsync(
                new PinLoginRequest(PinChoice.Id, Pin, Environment.MachineName));
            await main.ShowShellAsync(session);
        }
        catch (ApiException ex) when (ex.Code == "device.required")
        {
            main.ShowJoin(ex.Message);
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
            // PIN sign-in is not possible here: the normal
            // form is the way in, so switch back to it.
            if (ex.Code == "pin.not_here")
            {
                PinMode = false;
                CanUsePin = false;
            }
            else if (ex.Code == "auth.password_expired")
            {
                // Returning to the password form lets the user sign in there and reach the
                // expired-password flow in SubmitAsync. CanUsePin stays true, so the PIN link
                // shows again.
                PinMode = false;
            }
        }
        catch (StoreUnreachableException) { Error = "The store server is not answering. Check that the store PC is on."; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        Error = null;
        IsBusy = true;
        try
        {
            var session = await api.LoginAsync(
                new LoginRequest(Username, Password, Environment.MachineName));
            await main.ShowShellAsync(session);
        }
        catch (ApiException ex) when (ex.Code == "device.required")
        {
            main.ShowJoin(ex.Message);
        }
        catch (ApiException ex) when (ex.Code == "auth.password_expired")
        {
            // The server message is extended with a fixed hint. Setting ExpiredMode hides the
            // password form through ShowPassword. Username and Password are kept for
            // ChangeExpiredAsync.
            ExpiredMessage = ex.Message + " It must follow the shop's rules, and differ from the one it replaces.";
            ExpiredMode = true;
        }
        catch (ApiException ex) { Error = ex.Message; }
        catch (StoreUnreachableException) { Error = "The store server is not answering. Check that the store PC is on."; }
        finally { IsBusy = false; }
    }
}
