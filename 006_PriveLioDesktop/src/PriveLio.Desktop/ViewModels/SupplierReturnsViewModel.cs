/*
 * Lists supplier returns from the store API, either open ones only or all of them, and drives
 * three actions on them: posting a new return, recording credit against an open return, and
 * voiding a return. Each action shows a dialog and stops if it is cancelled. On success it shows a
 * toast and calls LoadAsync, which refills Returns and then reselects a return. Which actions are
 * offered comes from session permissions combined with the selected return's status and amounts.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Supplier returns: everything sent back to a supplier, the claim each one raised,
/// and how much of that claim has actually been credited.
/// </summary>
public sealed partial class SupplierReturnsViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    /// <summary>
    /// One prompt serves every void; Done is called on it only after the API call has succeeded.
    /// </summary>
    private readonly VoidPrompt _void = new();

    public SupplierReturnsViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell)
    {
        _api = api;
        _session = session;
        Returns = [];
    }

    public override string Title => "Supplier returns";
    public override string Subtitle => "Goods sent back, claims and credit notes";

    public ObservableCollection<SupplierReturnDto> Returns { get; }

    [ObservableProperty]
    private bool _showAll;

    /// <summary>
    /// These derived properties all read Selected, so changing the selection must re-raise them or
    /// the buttons and the voided banner would show stale state.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanVoid), nameof(CanCreditSelected), nameof(IsVoided), nameof(VoidedText))]
    private SupplierReturnDto? _selected;

    public bool CanReturn => _session.Can("supplier_return.post");
    public bool CanCredit => _session.Can("supplier_credit.post");
    public bool CanCreditSelected => CanCredit && Selected is { Status: "open" };

    /// <summary>A return can be voided while nothing has been credited on it: no credit
    /// note, no write-off.</summary>
    public bool CanVoid => _session.Can("supplier_return.void")
                           && Selected is { Status: "open", Credited: 0, WrittenOff: 0, CreditNotes: { Count: 0 } };

    public bool IsVoided => Selected?.Void is not null;
    /// <summary>
    /// Gives an empty string when the selection has no Void record, so the banner has nothing to
    /// show.
    /// </summary>
    public string VoidedText => Selected?.Void is { } v
        ? $"{VoidText.Title(v)}: {v.Reason}. Its goods came back into stock at their cost; nothing is claimed on it."
        : string.Empty;

    [RelayCommand]
    private async Task VoidAsync()
    {
        var ret = Selected;
        // Re-checks the permission and the selection's status, since the selection can change
        // between enabling the command and running it.
        if (ret is null || !CanVoid) return;

        var request = await _void.AskAsync(
            Shell, ret.Id, "Void " + ret.Number,
            "A return can be voided while the supplier has not credited it. It stays on record, marked VOIDED.",
            "e.g. the supplier would not take them, entered twice",
            "Void " + ret.Number + "?",
            new System.Collections.Generic.List<string>
            {
                $"Its {ret.Lines.Count} item(s) come back into stock at the cost they left with (Rs {Fmt.Money(ret.CostTotal)}), into the batches they left.",
                $"The claim of Rs {Fmt.Money(ret.ClaimTotal)} on {ret.SupplierName} is reversed."
            },
            "Void the return");
        // A null answer means the user cancelled the prompt, so nothing is sent.
        if (request is null) return;

        SupplierReturnDto? voided = null;
        // voided is assigned inside the lambda and is read below only when RunAsync returns true.
        if (await RunAsync(async () => voided = await _api.VoidSupplierReturnAsync(ret.Id, request)))
        {
            _void.Done();
            Shell.Notify(voided!.Number + " voided: its goods are back in stock.", ToastKind.Success);
            // Makes the list load with "all" instead of "open" before the voided return is looked
            // up.
            ShowAll = true;
            await LoadAsync();
            // Falls back to the current selection if the reloaded list lacks the voided return.
            Selected = Returns.FirstOrDefault(r => r.Id == voided.Id) ?? Selected;
        }
    }

    /// <summary>
    /// Nothing raises this when Returns changes, so LoadAsync raises it itself once the list is
    /// refilled.
    /// </summary>
    public decimal OpenClaims => Returns.Sum(r => r.OpenClaim);

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Keeps the Id before Clear. If the id was 7 and 7 is still listed, it is reselected;
        // otherwise the first return, or null when empty.
        var keep = Selected?.Id;
        Returns.Clear();
        foreach (var d in await _api.SupplierReturnsAsync(ShowAll ? "all" : "open")) Returns.Add(d);
        OnPropertyChanged(nameof(OpenClaims));
        Selected = Returns.FirstOrDefault(r => r.Id == keep) ?? Returns.FirstOrDefault();
    });

    /// <summary>
    /// The reload is started and not awaited, so the setter returns at once.
    /// </summary>
    partial void OnShowAllChanged(bool value) => _ = LoadAsync();

    [RelayCommand]
    private async Task NewReturnAsync()
    {
        // Passes whether the user may override, plus callbacks for a plain confirmation and for a
        // manager's approval.
        var dialog = new SupplierReturnDialogViewModel(_api, _session.Can("supplier_return.override"),
            ex => SupplierReturnAsk.ConfirmAsync(Shell, ex),
            (request, what) => SupplierReturnAsk.ManagerAsync(Shell, _api, request, what));
        await dialog.LoadAsync();
        // Proceeds only if the dialog closed with true and actually holds a posted return.
        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } posted)
        {
            Shell.Notify($"{posted.Number}: {posted.Lines.Count} item(s) sent back to {posted.SupplierName}. Claim Rs {posted.ClaimTotal:#,##0.00} until their credit note arrives.", ToastKind.Success);
            await LoadAsync();
            Selected = Returns.FirstOrDefault(r => r.Id == posted.Id);
        }
    }

    [RelayCommand]
    private async Task CreditAsync()
    {
        // Crediting is allowed only on an open return; the pattern also captures it as ret.
        if (Selected is not { Status: "open" } ret) return;
        var dialog = new SupplierCreditDialogViewModel(_api, ret);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Updated is { } updated)
        {
            // A settled return reports its credited total, plus any write-off above zero;
            // otherwise it reports the claim still open.
            Shell.Notify(updated.Status == "settled"
                ? $"{updated.Number} settled: Rs {updated.Credited:#,##0.00} credited" + (updated.WrittenOff > 0 ? $", Rs {updated.WrittenOff:#,##0.00} written off." : ".")
                : $"{updated.Number}: Rs {updated.OpenClaim:#,##0.00} still to be credited.", ToastKind.Success);
            await LoadAsync();
        }
    }
}
