using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;
namespace PriveLio.Desktop.ViewModels;
/// <summary>
/// Records a later charge against a posted purchase, after the supplier's bill was entered and the
/// stock was taken in: an invoice or freight bill that arrives later. The dialog shows the allocation
/// the store will post, in plain words, so the owner sees where the money goes before it is committed.
/// The allocation itself is worked out by the store, and the dialog never adds it up itself.
/// </summary>
public sealed partial class LaterChargeDialogViewModel : DialogViewModel
{
    private readonly StoreApi api;
    private readonly PurchaseDto purchase;
    private readonly Guid? counterId;
    private readonly Guid commandId = Guid.NewGuid();
    private int previewVersion;

    public LaterChargeDialogViewModel(StoreApi api, PurchaseDto purchase, string method, Guid? counterId)
    {
        this.api = api;
        this.purchase = purchase;
        this.counterId = counterId;
        byQuantity = method == "quantity";
        Charges.Add(new(Changed));
    }

    public ObservableCollection<PurchaseChargeRow> Charges { get; } = new();
    public ObservableCollection<LaterChargeSplitRow> Split { get; } = new();

    [ObservableProperty] private string reference = string.Empty;
    [ObservableProperty] private string notes = string.Empty;
    [ObservableProperty] private string summary = "Enter the charge's amount: the split below is worked out by the store PC.";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ByValue))] private bool byQuantity;

    public override string Title => "Add a later charge to " + purchase.Number;
    public override double Width => 780;

    public string Intro => $"A charge for {purchase.Number} from {purchase.SupplierName} that came after the bill was entered, such as a transporter's freight bill. "
        + "The part for goods still in stock goes into their cost; the part for goods already sold goes to cost of goods sold.";

    public bool ByValue { get => !ByQuantity; set => ByQuantity = !value; }

    public string Method => ByQuantity ? "quantity" : "value";

    /// <summary>The receipt the store posted, for the voucher to print; null until it has been posted.</summary>
    public LaterChargeDto? Saved { get; private set; }

    partial void OnByQuantityChanged(bool value) => Changed();

    private void Changed() => _ = PreviewAsync();

    /// <summary>
    /// The charges to post, or null with the reason why. A filled-in row that does not carry a valid
    /// amount blocks the whole posting rather than being left out.
    /// </summary>
    public IReadOnlyList<PurchaseChargeInput>? Inputs(out string? problem)
    {
        foreach (var row in Charges)
        {
            if (string.IsNullOrWhiteSpace(row.Amount)) continue;
            if (row.ToInput() is null)
            {
                problem = "Check the amount of " + (row.Kind.Label).ToLowerInvariant() + ": rupees above 0, at most 2 decimals.";
                return null;
            }
        }
        var made = Charges.Select(c => c.ToInput()).OfType<PurchaseChargeInput>().ToList();
        if (made.Count == 0)
        {
            problem = "Enter the charge's amount.";
            return null;
        }
        problem = null;
        return made;
    }

    public PostLaterChargeRequest? Request(out string? problem)
    {
        var made = Inputs(out problem);
        return made is null ? null
            : new PostLaterChargeRequest(commandId, made, Method, counterId,
                string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim(),
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
    }

    /// <summary>
    /// Works out where the charge goes, live while the owner types, so the allocation in the middle of
    /// the dialog is the store's own rather than something the dialog guesses at. A reply that lost
    /// the race to a later keystroke is not allowed to overwrite what is currently on screen.
    /// </summary>
    public async Task PreviewAsync()
    {
        int version = ++previewVersion;
        var request = Request(out var problem);
        if (request is null)
        {
            Split.Clear();
            Summary = "Enter the charge's amount: the split below is worked out by the store PC.";
            return;
        }
        try
        {
            var preview = await api.PreviewLaterChargeAsync(purchase.Id, request);
            if (version != previewVersion) return;
            Split.Clear();
            foreach (var line in preview.Lines) Split.Add(new(line));
            var payNow = request.Charges.Where(c => c.OnSupplierBill).Sum(c => c.Amount);
            Summary = $"Rs {Fmt.Money(preview.Total)} shared {(ByQuantity ? "by quantity" : "by value")}: "
                + $"Rs {Fmt.Money(preview.ToStock)} into the cost of the goods still in stock, "
                + $"Rs {Fmt.Money(preview.ToCostOfSales)} to cost of goods sold for what was sold already. "
                + (payNow > 0 ? $"Rs {Fmt.Money(payNow)} is added to what the shop owes {purchase.SupplierName}. " : string.Empty)
                + (preview.Total - payNow > 0 ? "Rs " + Fmt.Money(preview.Total - payNow) + " is paid now." : string.Empty);
            Error = null;
        }
        catch (ApiException ex)
        {
            if (version == previewVersion) Error = ex.Message;
        }
        catch (StoreUnreachableException)
        {
            if (version == previewVersion) Error = "The store server is not answering. Check that the store PC is on, then try again.";
        }
    }

    [RelayCommand]
    private void AddCharge() { if (Charges.Count < 10) Charges.Add(new(Changed)); }

    [RelayCommand]
    private void RemoveCharge(PurchaseChargeRow row)
    {
        if (row is not null && Charges.Count > 1) { Charges.Remove(row); Changed(); }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var request = Request(out var problem);
        if (request is null) { Error = problem; return; }
        if (!await TryAsync(async () => Saved = await api.PostLaterChargeAsync(purchase.Id, request))) return;
        Complete();
    }
}

public sealed record LaterChargeSplitRow(LaterChargeLineDto L)
{
    public string Item => BidiText.Safe(L.Description);

    public string OnHandText => $"{Fmt.Qty(L.OnHandBaseQty)} of {Fmt.Qty(L.ReceivedBaseQty)} {L.BaseUnitCode} still here";

    public string Share => "Rs " + L.Share.ToString("#,##0.00", CultureInfo.InvariantCulture);

    public string Split => $"Rs {L.ToStock.ToString("#,##0.00", CultureInfo.InvariantCulture)} to stock · Rs {L.ToCostOfSales.ToString("#,##0.00", CultureInfo.InvariantCulture)} to cost of goods sold";
}
