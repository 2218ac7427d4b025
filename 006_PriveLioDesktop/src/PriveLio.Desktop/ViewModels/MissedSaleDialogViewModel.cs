using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <param name="Icon">A Bootstrap Icons class.</param>
public sealed record MissedReason(string Code, string Label, string Icon);

/// <summary>
/// Records what a customer asked for and did not get. The cheapest, most
/// honest feedback a cashier can give the owner: it never touches stock, it
/// just shows up on the report until the shelf catches up with the demand.
///
/// One screen, two faces. With an <see cref="Item"/> it is "we were out of
/// stock" on that product; without one it is "they asked for something we
/// don't carry", which is just what the owner typed (Arabic, Urdu, any name
/// a human would say) plus an optional reason. Clearing a chosen product
/// puts its name back in the box, so nothing a cashier picked is ever
/// thrown away.
/// </summary>
public sealed partial class MissedSaleDialogViewModel : DialogViewModel
{
    public const int MaxText = 120;

    private readonly StoreApi _api;
    private readonly Guid? _counterId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasItem), nameof(AskWords))]
    private MissedItem? _item;

    [ObservableProperty]
    private string _query;

    [ObservableProperty]
    private string _qty = string.Empty;

    // The suggested reason follows whatever the cashier is looking at until
    // they pick one themselves.
    private bool _reasonChosen;

    [ObservableProperty]
    private MissedReason _reason;

    [ObservableProperty]
    private ErrorBag _fieldErrors = ErrorBag.Empty;

    public ObservableCollection<ProductSummaryDto> Results { get; } = [];

    public static IReadOnlyList<MissedReason> Reasons { get; } =
    [
        new MissedReason("out_of_stock", "Out of stock", "bi-box2"),
        new MissedReason("not_stocked", "We don't keep it", "bi-cart-x"),
        new MissedReason("price", "Price too high", "bi-tag"),
    ];

    public override string Title => "Not in stock / asked for";
    public override double Width => 660;

    public MissedSaleDialogViewModel(StoreApi api, Guid? counterId, MissedItem? product = null, string? text = null)
    {
        _api = api;
        _counterId = counterId;
        _item = product;
        _query = product is null ? (text ?? "").Trim() : "";
        _reason = Reasons.First(r => r.Code == DefaultReason(product));
    }

    /// <summary>
    /// You wanted it and we did not have it (it is in the catalogue, the
    /// shop just ran out) versus we do not carry it at all versus it is too
    /// dear. The owner cannot fix those two with the same feature, so the
    /// reason travels with the line.
    /// </summary>
    public static string DefaultReason(MissedItem? item) =>
        item is null ? "not_stocked" : "out_of_stock";

    public bool HasItem => Item is not null;
    public bool AskWords => Item is null;

    public MissedSaleDto? Saved { get; private set; }

    public bool IsOutOfStock { get => Reason.Code == "out_of_stock"; set => Choose(value, "out_of_stock"); }
    public bool IsNotStocked { get => Reason.Code == "not_stocked"; set => Choose(value, "not_stocked"); }
    public bool IsPrice { get => Reason.Code == "price"; set => Choose(value, "price"); }

    private void Choose(bool on, string code)
    {
        if (!on)
        {
            return;
        }
        _reasonChosen = true;
        Reason = Reasons.First(r => r.Code == code);
    }

    partial void OnItemChanged(MissedItem? value)
    {
        if (!_reasonChosen)
        {
            Reason = Reasons.First(r => r.Code == DefaultReason(value));
        }
    }

    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    partial void OnReasonChanged(MissedReason value)
    {
        OnPropertyChanged(nameof(IsOutOfStock));
        OnPropertyChanged(nameof(IsNotStocked));
        OnPropertyChanged(nameof(IsPrice));
    }

    private async Task SearchAsync(string q)
    {
        // Only when nothing is picked yet: once a product is chosen there is
        // nothing to find and dead suggestions would be a lie.
        if (Item is not null || q.Trim().Length < 2)
        {
            Results.Clear();
            return;
        }
        try
        {
            var page = await _api.ProductsAsync(q.Trim(), 1, 6);
            if (q != Query)
            {
                return;
            }
            Results.Clear();
            foreach (var p in page.Items)
            {
                Results.Add(p);
            }
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
        {
            Results.Clear();
        }
    }

    [RelayCommand]
    private void ChooseItem(ProductSummaryDto? product)
    {
        if (product is null)
        {
            return;
        }
        Item = MissedItem.Of(product);
        Results.Clear();
    }

    /// <summary>Go back to typing it out, keeping the reason.</summary>
    [RelayCommand]
    private void ClearItem()
    {
        Query = Item?.Name ?? Query;
        Item = null;
    }

    /// <summary>Turns what the cashier entered into a request, or the errors
    /// that stop it. Split out so it is testable without a window.</summary>
    public static (RecordMissedSaleRequest? Request, IReadOnlyDictionary<string, string> Errors) Build(
        MissedItem? item, string words, string qtyText, string reason, Guid? counterId)
    {
        var errors = new Dictionary<string, string>();
        var text = words.Trim();
        if (item is null && text.Length == 0)
        {
            errors["text"] = "Type what the customer asked for, or choose the item.";
        }
        else if (item is null && text.Length > MaxText)
        {
            errors["text"] = $"Keep it to {MaxText} characters.";
        }
        decimal? qty = null;
        if (qtyText.Trim().Length > 0)
        {
            qty = Parse.Decimal(qtyText);
            if (qty is not { } q || q <= 0 || decimal.Round(q, 3) != q)
            {
                errors["qty"] = "A quantity above 0, such as 2 or 1.5, or leave it empty.";
            }
        }
        return errors.Count > 0 ? (null, errors) : (new RecordMissedSaleRequest(item?.ProductId, item is null ? text : null, qty, reason, counterId), errors);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var (request, errors) = Build(Item, Query, Qty, Reason.Code, _counterId);
        FieldErrors = new ErrorBag(errors);
        if (request is null)
        {
            return;
        }
        if (await TryAsync(async () => Saved = await _api.RecordMissedSaleAsync(request)))
        {
            Complete();
        }
    }

    protected override void OnFieldErrors(ApiException ex) =>
        FieldErrors = ErrorBag.From(ex.Error.Details);
}
