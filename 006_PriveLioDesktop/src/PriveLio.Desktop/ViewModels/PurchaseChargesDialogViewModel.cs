/*
 * Lets the user enter up to ten charges on one purchase and previews, live, how their total is
 * spread over the received lines and who is owed what. Each PurchaseChargeRow holds the dialog's
 * Changed as a callback, so editing a row's kind, amount or bill flag, or switching the method,
 * rebuilds the share list and summary from scratch. Only rows whose amount reads as rupees above 0
 * with at most two decimals are counted; blank or bad rows are left out of the preview. Confirm
 * stops on a typed but invalid amount, and otherwise stores the valid rows in Confirmed before
 * completing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The charges on one purchase besides its lines, in rupees, and how they are
/// spread over the cost of the lines received.</summary>
public sealed partial class PurchaseChargesDialogViewModel : DialogViewModel
{
    private readonly IReadOnlyList<(string Product, decimal Qty, decimal UnitCost)> _lines;

    public ObservableCollection<PurchaseChargeRow> Charges { get; } = [];

    public ObservableCollection<ChargeShareRow> Shares { get; } = [];

    /// <summary>The charges of this purchase, in rupees; each over the lines' quantity
    /// or value by the method shown for the whole purchase. Empty when none apply.</summary>
    public IReadOnlyList<PurchaseChargeInput> Confirmed { get; private set; } = [];

    /// <summary>
    /// Setting this also raises a change for ByValue, so both radios stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ByValue))]
    private bool _byQuantity;

    [ObservableProperty] private string _summary = string.Empty;

    public PurchaseChargesDialogViewModel(
        IReadOnlyList<PurchaseChargeInput> charges,
        string method,
        IReadOnlyList<(string Product, decimal Qty, decimal UnitCost)> lines)
    {
        _lines = lines;
        foreach (var charge in charges) Charges.Add(new PurchaseChargeRow(Changed, charge));
        // A blank row is added when there are no charges, so the user always has a row to type in.
        if (Charges.Count == 0) Charges.Add(new PurchaseChargeRow(Changed, null));
        // Any method other than "quantity" means by value. The field is set directly, so
        // OnByQuantityChanged does not fire here.
        _byQuantity = method == "quantity";
        // Builds the first preview, since nothing has changed yet to trigger one.
        Changed();
    }

    public override string Title => "Charges on this purchase";

    public override double Width => 760;

    // Two radios, as quantity and value are all there are.
    public bool ByValue
    {
        get => !ByQuantity;
        set => ByQuantity = !value;
    }

    public string Method => ByQuantity ? "quantity" : "value";

    partial void OnByQuantityChanged(bool value) => Changed();

    private void Changed()
    {
        // Blank and invalid rows give null from ToInput and are dropped here, so they add nothing
        // to the total.
        var confirmed = Charges.Select(c => c.ToInput()).OfType<PurchaseChargeInput>().ToList();
        var total = confirmed.Sum(c => c.Amount);
        var shares = PurchaseCharges.Share(
            total,
            Method,
            _lines.Select(l => (l.Qty, l.UnitCost)).ToList());
        Shares.Clear();
        // The result of Share is read by the same index as _lines, one entry per received line.
        for (var i = 0; i < _lines.Count; i++)
            Shares.Add(new ChargeShareRow(_lines[i].Product, "Rs " + shares[i].ToString("#,##0.00", CultureInfo.InvariantCulture)));
        // With Rs 500 on the supplier's bill and Rs 200 paid now, the total is 700, and the
        // summary reads 700.00 into cost, 500.00 owed to the supplier and 200.00 paid now.
        var duesGoTo = confirmed.Where(c => c.OnSupplierBill).Sum(c => c.Amount);
        Summary = total == 0m
            ? $"No charges: the goods go into stock at what the supplier charged, as before."
            : $"Rs {total:#,##0.00} goes into the items' cost {(ByQuantity ? "by quantity (every unit received, free goods too, takes an equal share)" : "by value (in proportion to what each line cost)")}. "
              + (duesGoTo > 0 ? $"Rs {duesGoTo:#,##0.00} is on the supplier's bill and owed to them with it. " : string.Empty)
              + (total - duesGoTo > 0 ? $"Rs {total - duesGoTo:#,##0.00} is paid now to someone else." : string.Empty);
    }

    [RelayCommand]
    private void AddCharge()
    {
        // Changed is not needed here: a new row is blank, so the total and shares stay the same.
        if (Charges.Count < 10) Charges.Add(new PurchaseChargeRow(Changed, null));
    }

    [RelayCommand]
    private void RemoveCharge(PurchaseChargeRow? row)
    {
        if (row is null) return;
        Charges.Remove(row);
        Changed();
    }

    [RelayCommand]
    private void Confirm()
    {
        foreach (var emptyOrValid in Charges)
            if (!string.IsNullOrWhiteSpace(emptyOrValid.Amount) && emptyOrValid.ToInput() is null)
            {
                Error = "Check the amount of " + emptyOrValid.Kind.Label.ToLowerInvariant() + ": rupees above 0.";
                return;
            }
        Confirmed = Charges.Select(c => c.ToInput()).OfType<PurchaseChargeInput>().ToList();
        Complete();
    }
}

/// <summary>One charge as typed: its kind, rupees, and whether it is on the supplier's bill or paid now.</summary>
public sealed partial class PurchaseChargeRow : ObservableObject
{
    /// <summary>
    /// This is the owning dialog's recalculation, run when a field that affects the preview
    /// changes.
    /// </summary>
    private readonly Action _changed;

    public PurchaseChargeRow(Action changed, PurchaseChargeInput? charge = null)
    {
        _changed = changed;
        // A missing or unknown kind falls back to the first kind in the list.
        _kind = Kinds.FirstOrDefault(k => k.Value == charge?.Kind) ?? Kinds[0];
        _amount = charge is null ? string.Empty : Parse.Money(charge.Amount);
        // A new row starts on the supplier's bill and paid in cash.
        _onSupplierBill = charge?.OnSupplierBill ?? true;
        _tender = charge?.Tender ?? TenderDto.Cash;
        _description = charge?.Description ?? string.Empty;
    }

    public static IReadOnlyList<ChoiceOption> Kinds { get; } =
        PurchaseCharges.Kinds.Select(k => new ChoiceOption(k, PurchaseCharges.Label(k))).ToList();

    public static IReadOnlyList<TenderDto> Tenders => PurchaseCharges.Tenders;

    [ObservableProperty] private ChoiceOption _kind;
    [ObservableProperty] private string _amount;
    [ObservableProperty] private bool _onSupplierBill;
    [ObservableProperty] private TenderDto _tender;
    [ObservableProperty] private string _description;

    /// <summary>
    /// Tender and Description raise no callback, because they affect neither the shares nor the
    /// summary.
    /// </summary>
    partial void OnKindChanged(ChoiceOption value) => _changed();
    partial void OnAmountChanged(string value) => _changed();
    partial void OnOnSupplierBillChanged(bool value) => _changed();

    /// <summary>The charge to send; null while the amount is blank or not rupees above 0 with at most 2 decimals.</summary>
    public PurchaseChargeInput? ToInput() =>
        Parse.Decimal(Amount) is { } amount && amount > 0m && decimal.Round(amount, 2) == amount
            ? new PurchaseChargeInput(Kind.Value, amount, OnSupplierBill,
                string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(), OnSupplierBill ? null : Tender)
            : null;
}

/// <summary>A received line's share of the charges, for the dialog's list.</summary>
public sealed record ChargeShareRow(string Product, string Share);
