using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The dialog for naming a group of customers and giving them shared credit terms. A limit
/// and days left empty count as none; a customer's own value always wins, and changing
/// the group changes the terms of everyone in it at once.
/// </summary>
public sealed partial class CustomerGroupDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly CustomerGroupDto? _editing;

    public CustomerGroupDialogViewModel(StoreApi api, CustomerGroupDto? editing = null)
    {
        _api = api;
        _editing = editing;
    }

    public override string Title => _editing is null ? "Add a customer group" : $"Change {_editing.Name}";
    public override double Width => 500;

    /// <summary>
    /// Plain English for the person typing, said before they have to type anything.
    /// </summary>
    public string Explain =>
        "A customer in the group who has no credit limit or credit days of their own takes "
        + "these. A customer's own value always wins, and changing the group changes the terms "
        + "of everyone in it at once.";

    [ObservableProperty]
    private string _name = null!;

    [ObservableProperty]
    private string? _creditLimit;

    [ObservableProperty]
    private string? _creditDays;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private ErrorBag _fieldErrors = ErrorBag.Empty;

    /// <summary>
    /// The saved group, set when the save went through.
    /// </summary>
    public CustomerGroupDto? Saved { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        FieldErrors = ErrorBag.Empty;
        Dictionary<string, string> issues = new();

        if (string.IsNullOrWhiteSpace(Name))
        {
            issues["name"] = "Name the group, e.g. Shopkeepers or Hotels.";
        }

        decimal? limit = null;
        if (!string.IsNullOrWhiteSpace(CreditLimit))
        {
            limit = Parse.Decimal(CreditLimit);
            if (limit is null || limit < 0)
            {
                issues["creditLimit"] = "Enter the limit in rupees, or leave it empty for none.";
            }
        }

        if (!SupplierEditorDialogViewModel.TryDays(CreditDays, 0, out int? days))
        {
            issues["creditDays"] = "Enter the days given to pay (0 to 365), or leave it empty.";
        }

        if (issues.Count > 0)
        {
            FieldErrors = new ErrorBag(issues);
            return;
        }

        var request = new SaveCustomerGroupRequest(Name.Trim(), limit, days, IsActive, _editing?.Version);
        if (await TryAsync(async () =>
            Saved = _editing is null
                ? await _api.AddCustomerGroupAsync(request)
                : await _api.UpdateCustomerGroupAsync(_editing.Id, request)))
        {
            Complete();
        }
    }

    protected override void OnFieldErrors(ApiException ex) =>
        FieldErrors = ErrorBag.From(ex.Error.Details);
}
