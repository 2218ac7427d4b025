using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The "register this computer" form — either as a store's first counter (with starter data) or as an
/// ADDITIONAL counter of an existing business/branch via the cloud pairing code.
/// </summary>
public sealed partial class SetupViewModel : ObservableObject
{
    private readonly MainViewModel mainViewModel;
    private readonly StoreApi storeApi;

    public SetupViewModel(MainViewModel main, StoreApi api, IReadOnlyList<StorePresetChoiceDto>? presets = null)
    {
        mainViewModel = main;
        storeApi = api;
        // The business-type presets offered on first setup.
        Presets = PresetChoice.From(presets);
        _preset = PresetChoice.DefaultOf(Presets);
        _businessName = string.Empty;
        _cloudUrl = "https://";
        _pairingCode = string.Empty;
        _branchName = "Main branch";
        _branchCode = "MAIN";
        _address = string.Empty;
        _phone = string.Empty;
        _counterName = "Counter 1";
        _ownerDisplayName = string.Empty;
        _ownerUsername = string.Empty;
        _fieldErrors = ErrorBag.Empty;
        Password = string.Empty;
        PasswordAgain = string.Empty;
    }

    /// <summary>The business-type presets to choose from on first setup.</summary>
    public IReadOnlyList<PresetChoice> Presets { get; }

    /// <summary>Selected when setting up a FIRST-time store; hidden when joining via a pairing code.</summary>
    [ObservableProperty]
    private PresetChoice? _preset;

    [ObservableProperty]
    private string _businessName;

    /// <summary>
    /// How the counter is registered: (default) set this computer up as a store's FIRST counter, or
    /// join an existing business/branch by pasting a pairing code.
    /// </summary>
    [ObservableProperty]
    private bool _isJoining;

    [ObservableProperty]
    private string _cloudUrl;

    [ObservableProperty]
    private string _pairingCode;

    [ObservableProperty]
    private string _branchName;

    [ObservableProperty]
    private string _branchCode;

    [ObservableProperty]
    private string _address;

    [ObservableProperty]
    private string _phone;

    [ObservableProperty]
    private string _counterName;

    [ObservableProperty]
    private string _ownerDisplayName;

    [ObservableProperty]
    private string _ownerUsername;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The server's per-field errors — each textbox's error slot binds to its own name here, so a field
    /// the server rejected shows ITS message.
    /// </summary>
    [ObservableProperty]
    private ErrorBag _fieldErrors;

    /// <summary>True when setting up a first store; false when joining an existing one. Kept coherent with <see cref="IsJoining"/>; switching to joining clears the default branch fields.</summary>
    public bool IsNewBusiness
    {
        get => !IsJoining;
        set => IsJoining = !value;
    }

    /// <summary>The password fields are written back here by the view (PasswordBox exposes no bindable text).</summary>
    public string? Password { get; set; }
    public string? PasswordAgain { get; set; }

    /// <summary>True to show the business-type preset list — only on first setup (joining an already-set-up store has nothing to pick from).</summary>
    public bool ShowPresets => Presets.Count > 0 && !IsJoining;

    /// <summary>The selected preset's code for the wire (<c>null</c> when no preset list is loaded, e.g. joining an already-set-up store).</summary>
    public string? PresetCode => Presets.Count == 0 ? null : (Preset ?? PresetChoice.DefaultOf(Presets))?.Code;

    /// <summary>"Restore instead" — hop to the backup-restore screen as an alternative to signing up.</summary>
    [RelayCommand]
    private void RestoreInstead() => mainViewModel.ShowRestore();

    /// <summary>"Create store" for first setup; "Join the business" when using a pairing code.</summary>
    public string SubmitText => IsJoining ? "Join the business" : "Create store";

    partial void OnIsJoiningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsNewBusiness));
        OnPropertyChanged(nameof(SubmitText));
        OnPropertyChanged(nameof(ShowPresets));
        if (value && BranchCode == "MAIN")
        {
            BranchName = string.Empty;
            BranchCode = string.Empty;
        }
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        Error = null;
        FieldErrors = ErrorBag.Empty;
        if (Password != PasswordAgain)
        {
            FieldErrors = new ErrorBag(new Dictionary<string, string>
            {
                ["ownerPassword"] = "The two passwords do not match."
            });
            return;
        }
        IsBusy = true;
        try
        {
            if (IsJoining)
            {
                JoinBusinessResponse joined = await storeApi.JoinBusinessAsync(new JoinBusinessRequest(
                    CloudUrl, PairingCode, BranchName, BranchCode, Address, Phone, CounterName,
                    OwnerUsername, OwnerDisplayName, Password));
                mainViewModel.ShowLogin(joined.BusinessName);
            }
            else
            {
                await storeApi.SetupAsync(new SetupRequest(
                    BusinessName, BranchName, BranchCode, Address, Phone, CounterName,
                    OwnerUsername, OwnerDisplayName, Password, PresetCode));
                mainViewModel.ShowLogin(BusinessName);
            }
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
            FieldErrors = ErrorBag.From(ex.Error.Details);
        }
        catch (StoreUnreachableException ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }
}
