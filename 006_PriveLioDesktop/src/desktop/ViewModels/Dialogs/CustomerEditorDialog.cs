using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Add and edit a customer: contact details, kind, price tier, credit
/// limit and days to pay, price list, card code, CNIC, notes and group.
///
/// Under the limit and the days to pay a line says what the customer's
/// group gives, so the owner sees what a customer gets before he has
/// typed a thing.
/// </summary>
public sealed partial class CustomerEditorDialogViewModel : DialogViewModel
{
    private readonly StoreApi api;
    private readonly CustomerDto? existing;

    public override string Title => existing is null ? "New customer" : $"Edit {existing.Name}";
    public override double Width => 520;

    public IReadOnlyList<string> Kinds { get; } = CustomerKind.All;
    public ObservableCollection<GroupChoice> Groups { get; } = [];

    /// <summary>
    /// Where the credit limit comes from: the group's when this customer's
    /// own is left blank, or a note that their own figure stands in place
    /// of the group's. The line is empty where it has nothing to say,
    /// which is when there is no group, and when a figure of their own is
    /// typed against a group that gives none.
    /// </summary>
    public string? LimitHint
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CreditLimit) || Group?.Dto is not { } g)
                return !string.IsNullOrWhiteSpace(CreditLimit) && Group?.Dto?.CreditLimit is { } groupLimit
                    ? $"Their own limit, not the group's Rs {groupLimit:#,##0.##}" : null;

            return g.CreditLimit is { } limit
                ? $"From the group {g.Name}: Rs {limit:#,##0.##}"
                : $"The group {g.Name} gives no limit: cash only";
        }
    }

    /// <summary>
    /// And where the days to pay come from, the same way, except that a
    /// group giving no days says nothing at all.
    /// </summary>
    public string? DaysHint
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CreditDays) || Group?.Dto is not { } g)
                return !string.IsNullOrWhiteSpace(CreditDays) && Group?.Dto?.CreditDays is { } groupDays
                    ? $"Their own days, not the group's {groupDays}" : null;

            return g.CreditDays is { } days
                ? $"From the group {g.Name}: {days} {(days == 1 ? "day" : "days")}"
                : null;
        }
    }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _kind = CustomerKind.Ordinary;
    [ObservableProperty] private bool _wholesalePrices;
    [ObservableProperty] private string _creditLimit = "";

    // The price list they are on, and their card's code.
    public ObservableCollection<PriceListChoice> PriceLists { get; } = [];
    [ObservableProperty] private PriceListChoice? _priceList;
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _cnic = "";
    [ObservableProperty] private string _creditDays = "";
    [ObservableProperty] private string _notes = "";

    // The group, with "No group" the way the price-list picker has "None".
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LimitHint), nameof(DaysHint))]
    private GroupChoice? _group;
    [ObservableProperty] private bool _noSms;
    [ObservableProperty] private bool _hasGroups;

    /// <summary>
    /// The customer as the server returned it after the save.
    /// </summary>
    public CustomerDto? Saved { get; private set; }

    public CustomerEditorDialogViewModel(StoreApi api, CustomerDto? customer)
    {
        this.api = api;
        existing = customer;

        Name = customer?.Name ?? "";
        Phone = customer?.Phone ?? "";
        Address = customer?.Address ?? "";
        Kind = customer?.Kind ?? CustomerKind.Ordinary;
        WholesalePrices = customer?.PriceTier == PriceTierDto.Wholesale;
        CreditLimit = customer?.CreditLimit is { } limit ? $"{limit:0.##}" : "";
        Code = customer?.Code ?? "";
        Cnic = customer?.Cnic ?? "";
        CreditDays = customer?.CreditDays is { } days ? $"{days}" : "";
        Notes = customer?.Notes ?? "";
        NoSms = customer?.NoSms ?? false;
    }

    partial void OnCreditLimitChanged(string value) => OnPropertyChanged(nameof(LimitHint));

    partial void OnCreditDaysChanged(string value) => OnPropertyChanged(nameof(DaysHint));

    /// <summary>
    /// Loads the price lists and the groups the customer can be put on. A
    /// list not in force is still offered, marked as such.
    /// </summary>
    public async Task LoadAsync()
    {
        PriceLists.Add(new PriceListChoice(null, "None (ordinary or wholesale prices)"));
        await TryAsync(async () =>
        {
            foreach (var list in await api.PriceListsAsync())
                PriceLists.Add(new PriceListChoice(
                    list.Id, list.InForce ? list.Name : $"{list.Name} (not in force)"));
        });

        PriceList = PriceLists.FirstOrDefault(p => p.Id == existing?.PriceListId) ?? PriceLists[0];

        // A server without customer groups answers 404, which hides the
        // picker rather than showing an error.
        Groups.Add(new GroupChoice(null, "No group"));
        try
        {
            // A switched-off group is listed only when the customer is
            // already in it.
            foreach (var g in (await api.CustomerGroupsAsync()).Groups
                .Where(g => g.IsActive || g.Id == existing?.GroupId))
            {
                Groups.Add(new GroupChoice(g, g.IsActive ? g.Name : $"{g.Name} (switched off)"));
            }
            HasGroups = true;
        }
        catch (ApiException ex) when (ex.Status == 404) { HasGroups = false; }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException) { Error = ex.Message; }

        Group = Groups.FirstOrDefault(g => g.Dto?.Id == existing?.GroupId) ?? Groups[0];
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        decimal? limit = null;
        if (!string.IsNullOrWhiteSpace(CreditLimit))
        {
            limit = Parse.Decimal(CreditLimit);
            if (limit is null or < 0)
            {
                Error = "The credit limit must be an amount, or empty for cash-only.";
                return;
            }
        }

        if (!SupplierEditorDialogViewModel.TryDays(CreditDays, 0, out var days))
        {
            Error = "Credit is a number of days to pay, e.g. 30, or empty.";
            return;
        }

        if (await TryAsync(async () =>
        {
            Saved = await api.SaveCustomerAsync(
                existing?.Id,
                new CustomerUpsertRequest(
                    Name, Phone, Address, Kind,
                    WholesalePrices ? PriceTierDto.Wholesale : PriceTierDto.Retail,
                    limit, existing?.Version,
                    PriceList?.Id,
                    Code: Blank(Code), Cnic: Blank(Cnic), CreditDays: days, Notes: Blank(Notes),
                    // Without groups on the server, neither the group nor
                    // the SMS setting is sent.
                    GroupId: HasGroups ? Group?.Dto?.Id ?? CustomerUpsertRequest.NoGroup : null,
                    NoSms: HasGroups ? NoSms : null));
        }))
        {
            Complete();
        }
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    protected override void OnFieldErrors(ApiException ex)
    {
        if (new[] { "code", "cnic", "creditDays", "name", "groupId" }
            .Select(ex.Field).FirstOrDefault(m => m is not null) is { } message)
            Error = message;
    }
}

/// <summary>
/// One of the customer's price lists in the picker, with a null id for
/// none, which is sent as exactly that.
/// </summary>
public sealed record PriceListChoice(Guid? Id, string Label);

/// <summary>The kinds of customer, as the store server reads them.</summary>
public static class CustomerKind
{
    public const string Ordinary = "retail";
    public static IReadOnlyList<string> All { get; } = [Ordinary, "wholesale", "institution"];
}
