using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class OpeningCorrectionRow : ObservableObject
{
    public OpeningCorrectionRow(OpeningCorrectableLineDto line)
    {
        Line = line;
        _qty = string.Empty;
    }

    public OpeningCorrectableLineDto Line { get; }

    public string Title => BidiText.Safe(Line.Description);
    public string Detail => $"{Q(Line.BaseQty)} brought in at Rs {Fmt.Money(Line.UnitCost)} each"
                            + (Line.Corrected > 0m ? $" · {Q(Line.Corrected)} taken back already" : string.Empty)
                            + $" · {Q(Line.Remaining)} left · {Q(Line.OnHand)} in stock";

    public bool CanTakeBack => Line.Remaining > 0m && Line.OnHand > 0m;

    [ObservableProperty] private string _qty;

    private static string Q(decimal q) => q.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>
/// Corrects an opening stock entry that went in twice or too heavily. Each taken-back line
/// goes back out of stock at the opening document's own cost and comes off opening balance
/// equity, so it is neither a loss nor a change to the day's profit.
/// </summary>
public sealed partial class OpeningCorrectionDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly Guid? _openingId;
    private readonly Guid _commandId = Guid.NewGuid();

    public OpeningCorrectionDialogViewModel(StoreApi api, Guid? openingId = null)
    {
        _api = api;
        _openingId = openingId;
        _reason = string.Empty;
    }

    public override string Title => "Correct opening stock";
    public override double Width => 760;

    public ObservableCollection<StockAdjustmentDto> Openings { get; } = [];

    [ObservableProperty]
    private StockAdjustmentDto? _opening;

    public ObservableCollection<OpeningCorrectionRow> Lines { get; } = [];

    public string OpeningText => Opening is { } o
        ? $"{o.Number} · {o.BusinessDate:dd-MM-yyyy} · {o.Reason}"
        : string.Empty;

    [ObservableProperty]
    private string _reason;

    public string Note =>
        "Each line goes back out of stock at the opening document's own cost and comes off "
        + "opening balance equity (3100): it is not a loss, and the day's profit does not change. "
        + "Use it for opening stock entered twice or too much of it; stock lost or stolen is "
        + "\"Lost or written off\" instead.";

    /// <summary>The saved correcting document.</summary>
    public StockAdjustmentDto? Posted { get; private set; }

    public async Task LoadAsync() => await TryAsync(async () =>
    {
        foreach (var d in (await _api.AdjustmentsAsync(from: null, to: null, kind: "opening", take: 200, status: "posted"))
                     .OrderByDescending(a => a.PostedAtUtc))
        {
            Openings.Add(d);
        }

        Opening = Openings.FirstOrDefault(o => o.Id == _openingId) ?? Openings.FirstOrDefault();
    });

    private async Task LoadLinesAsync(StockAdjustmentDto? opening)
    {
        Lines.Clear();
        if (opening is null) { return; }
        await TryAsync(async () =>
        {
            var correctable = await _api.OpeningCorrectableAsync(opening.Id);
            if (Opening?.Id != opening.Id) { return; }
            foreach (var line in correctable.Lines) { Lines.Add(new OpeningCorrectionRow(line)); }
        });
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        var opening = Opening;
        if (opening is null) { Error = "Choose the opening stock document being corrected."; return; }

        // Blank rows are skipped; a quantity over what is still left is refused.
        var lines = new List<StockAdjustmentLineInput>();
        foreach (var row in Lines.Where(r => !string.IsNullOrWhiteSpace(r.Qty)))
        {
            if (Parse.Decimal(row.Qty) is not { } qty || qty <= 0m)
            {
                Error = "Check the quantity of " + row.Title + ".";
                return;
            }

            if (qty > row.Line.Remaining)
            {
                Error = $"At most {row.Line.Remaining:0.###} of {row.Title} can be taken back from {opening.Number}.";
                return;
            }

            lines.Add(new StockAdjustmentLineInput(
                row.Line.ProductId, row.Line.BaseUnitId, qty, null, null, CorrectsLineId: row.Line.LineId));
        }

        if (lines.Count == 0) { Error = "Enter how many to take back on at least one line."; return; }
        if (string.IsNullOrWhiteSpace(Reason)) { Error = "Say why (e.g. opening stock entered twice)."; return; }

        if (await TryAsync(async () => Posted = await _api.PostAdjustmentAsync(new PostStockAdjustmentRequest(
            _commandId, AdjustmentKindDto.OpeningCorrection, lines, Reason.Trim(), CorrectsAdjustmentId: opening.Id))))
        { Complete(); }
    }

    partial void OnOpeningChanged(StockAdjustmentDto? value)
    {
        OnPropertyChanged(nameof(OpeningText));
        _ = LoadLinesAsync(value);
    }
}

/// <summary>
/// Moves a bill's still-open amount to a different supplier when it was entered under
/// the wrong name, keeping its number and its paid part with it.
/// </summary>
public sealed partial class ChangeSupplierDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly PurchaseDto _bill;
    private readonly Guid _commandId = Guid.NewGuid();

    public ChangeSupplierDialogViewModel(StoreApi api, PurchaseDto bill)
    {
        _api = api;
        _bill = bill;
    }

    public override string Title => "Change the supplier of " + _bill.Number;
    public override double Width => 540;

    public string Summary =>
        $"{_bill.Number} is under {_bill.SupplierName}: Rs {Fmt.Money(_bill.Total)}"
        + (_bill.PaidAmount > 0m ? $", Rs {Fmt.Money(_bill.PaidAmount)} paid with it" : string.Empty)
        + ".";

    /// <summary>The suppliers the bill can move to (every one except the one it is under now).</summary>
    public ObservableCollection<SupplierDto> Suppliers { get; } = [];

    [ObservableProperty]
    private SupplierDto? _supplier;

    [ObservableProperty]
    private string _reason = string.Empty;

    public string Note =>
        "What is still owed on it moves to the supplier you choose, on the bill's own "
        + "date; what was paid with it moves with it. The bill keeps its number and its "
        + "goods; nothing goes in or out of stock. Only while its goods are untouched "
        + "(none sold, moved or sent back since) and nothing was paid against it since.";

    /// <summary>The adjusted bill.</summary>
    public PurchaseDto? Updated { get; private set; }

    public async Task LoadAsync() => await TryAsync(async () =>
    {
        foreach (var s in (await _api.SuppliersAsync()).Where(s => s.Id != _bill.SupplierId))
        {
            Suppliers.Add(s);
        }

        Supplier = Suppliers.FirstOrDefault();
    });

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        var to = Supplier;
        if (to is null) { Error = "Choose the supplier the bill really came from."; return; }
        if (string.IsNullOrWhiteSpace(Reason)) { Error = "Say why (e.g. entered under the wrong supplier)."; return; }

        if (await TryAsync(async () => Updated = await _api.ChangePurchaseSupplierAsync(
            _bill.Id, new ChangePurchaseSupplierRequest(_commandId, to.Id, Reason.Trim()))))
        { Complete(); }
    }
}

/// <summary>One delivery a return could point back at.</summary>
public sealed record ReceiptChoice(ReturnReceiptDto? Receipt, string Text)
{
    /// <summary>The dialog's first entry, for keeping the old fully-automatic behaviour.</summary>
    public static ReceiptChoice Newest { get; } = new(null, "The newest delivery (as before)");

    public Guid? ReceiptId => Receipt?.ReceiptId;

    public static ReceiptChoice Of(ReturnReceiptDto r) =>
        new(r, $"{r.Number} · {r.BusinessDate:dd-MM-yyyy} · Rs {PriveLio.Printing.Fmt.Money(r.UnitPrice)} · {r.BaseQty:0.###} in"
               + (r.ReturnedBaseQty > 0m ? $", {r.ReturnedBaseQty:0.###} back" : string.Empty)
               + (r.InsideWindow ? string.Empty : " · past the window"));
}

/// <summary>
/// One computer on a person's card, deciding whether the person may sign in on it.
/// Owners always have it on the store PC, so their row there cannot be blocked.
/// </summary>
public sealed partial class PersonPcChoice : ObservableObject
{
    private readonly System.Action _changed;

    public PersonPcChoice(PersonPcRuleDto pc, bool owner, System.Action changed)
    {
        _changed = changed;
        DeviceId = pc.DeviceId;
        Name = pc.Name;
        IsStorePc = pc.IsStorePc;
        RoleAllows = pc.RoleAllows;
        OwnerHere = owner && pc.IsStorePc;
        _rule = PersonPcRules.All.Contains(pc.Rule) ? pc.Rule : "role";
    }

    public Guid DeviceId { get; }

    public string Name { get; }

    public bool IsStorePc { get; }

    /// <summary>Whether the person's role is allowed at this computer on its own.</summary>
    public bool RoleAllows { get; }

    /// <summary>Whether an owner always gets in here, whatever the rule says.</summary>
    public bool OwnerHere { get; }

    /// <summary>Whether the row may be blocked (not for an owner here).</summary>
    public bool CanBlock => !OwnerHere;

    public string RoleText => OwnerHere ? "Owners always sign in on the store PC."
        : RoleAllows ? "Their role may sign in here."
        : "Their role may not sign in here.";

    public string AllowedText => Allowed ? "Signs in here" : "Not here";

    public string AllowedTone => Allowed ? "success" : "muted";

    /// <summary>The member's rule for this device.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RuleRole), nameof(RuleAllow), nameof(RuleBlock))]
    private string _rule;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AllowedText), nameof(AllowedTone))]
    private bool _allowed;

    public bool RuleRole { get => Rule == "role"; set { if (value) { Rule = "role"; } } }

    public bool RuleAllow { get => Rule == "allow"; set { if (value) { Rule = "allow"; } } }

    public bool RuleBlock { get => Rule == "block"; set { if (value && CanBlock) { Rule = "block"; } } }

    partial void OnRuleChanged(string value) => _changed();

    /// <summary>Whether the rule puts the member on this computer, owners included.</summary>
    public bool Decide(bool onlyAllowed)
    {
        if (OwnerHere) { return true; }

        return Rule switch
        {
            "block" => false,
            "allow" => true,
            _ => !onlyAllowed && RoleAllows
        };
    }

    public PersonPcRuleDto ToDto(bool onlyAllowed) =>
        new(DeviceId, Name, IsStorePc, Rule, RoleAllows, Decide(onlyAllowed));
}
