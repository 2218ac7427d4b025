using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>What this PC is for – the store PC or an extra till. The work is done by the caller's setup
/// (<c>setUp</c>), and once it has succeeded the caller's <c>carryOn</c> runs so the window moves on.</summary>
public sealed partial class PcRoleViewModel : ObservableObject
{
    private readonly Func<string, bool, Task<PcSetupResult>> _setUp;
    private readonly Func<Task> _carryOn;
    private readonly string? _current;
    private readonly bool _holdsStoreData;

    // Only null or the role chosen ("store" / "till"); the view turns it into the two role cards.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStorePc), nameof(IsExtraTill), nameof(HasChoice), nameof(ContinueText), nameof(LeavingStoreData))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private string? _role;

    [ObservableProperty]
    private bool _tills;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private bool _confirmTill;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle)), NotifyCanExecuteChangedFor(nameof(ContinueCommand), nameof(ChooseCommand), nameof(KeepCommand))]
    private bool _isBusy;

    // The setup's caption while it runs; Message is its result. Progress is null while idle.
    [ObservableProperty] private string? _progress;

    [ObservableProperty] private string? _message;

    /// <summary>Starts on the role this PC has now (<paramref name="current"/>, "store" or "till"), with the way in
    /// for extra tills ticked. A store PC, or a PC holding store data (<paramref name="holdsStoreData"/>), needs a
    /// confirmation before it becomes a till.</summary>
    public PcRoleViewModel(Func<string, bool, Task<PcSetupResult>> setUp, Func<Task> carryOn,
                           string? current, bool holdsStoreData)
    {
        _setUp = setUp;
        _carryOn = carryOn;
        _current = current;
        _holdsStoreData = holdsStoreData;
        Role = current is "store" or "till" ? current : null;
        Tills = true;
    }

    // Every control is frozen while a setup runs.
    public bool IsIdle => !IsBusy;

    // Which role the pending choice means – for the headings and notes of the two role cards.
    public bool IsStorePc => Role == "store";

    public bool IsExtraTill => Role == "till";

    // Until either role is chosen there is nothing to set up yet, so Continue has no caption of its own to wear.
    public bool HasChoice => Role is not null;

    // Keeping this PC as it is always wears a caption of its own, whatever card is picked.
    public string KeepText => _current == "till" ? "Keep this PC as an extra till" : "Keep this PC as the store PC";

    // Offered only when this PC already has a role to keep.
    public bool CanKeep => _current is "store" or "till";

    // Turning the store PC, or a PC holding store data, into a till leaves that data behind – a confirmation names that.
    public bool LeavingStoreData => Role == "till" && (_current == "store" || _holdsStoreData);

    // Names what Continue will do with the picked role.
    public string ContinueText => Role switch
    {
        "store" => "Set up this PC as the store PC",
        "till" => "Set up this PC as an extra till",
        _ => "Choose how this PC is used",
    };

    /// <summary>Picks a role card (only while no setup is running). Picking clears the confirmation tick and the
    /// last message – new role, new check.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void Choose(string? role)
    {
        Role = role is "store" or "till" ? role : null;
        ConfirmTill = false;
        Message = null;
    }

    /// <summary>Does the chosen role's setup and, once it has succeeded, runs on.</summary>
    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task ContinueAsync()
    {
        if (Role is not { } role)
        {
            return;
        }

        Message = null;
        IsBusy = true;
        Progress = role == "store"
            ? "Setting up the store PC: the store server, its data folder and, if ticked, the way in for extra tills. Windows asks for permission first; this takes about a minute…"
            : "Setting up this PC as an extra till. Windows asks for permission first…";
        try
        {
            var result = await _setUp(role, role == "store" && Tills);
            Message = result.Message;
            if (result.IsSetUp)
            {
                await _carryOn();
            }
        }
        finally
        {
            IsBusy = false;
            Progress = null;
        }
    }

    // Continue needs a chosen role (and, leaving the store data, that confirmation) and nothing running – IsIdle also
    // gates Choose and Keep.
    private bool CanContinue() => IsIdle && Role is not null && (!LeavingStoreData || ConfirmTill);

    /// <summary>Leaves this PC as it is and runs on – nothing changed.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task KeepAsync() => _carryOn();
}
