using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Create or edit a supplier: contact person, phone, e-mail and address, the tax
/// number, how long they take returns back, and how long an invoice may go unpaid.
/// Edit posts the version it was opened at.
/// </summary>
public sealed partial class SupplierEditorDialogViewModel : DialogViewModel
{
    private readonly StoreApi _storeApi;
    private readonly SupplierDto? _existing;

    /// <summary>New supplier when <paramref name="existing"/> is null.</summary>
    public SupplierEditorDialogViewModel(StoreApi storeApi, SupplierDto? existing = null, int? creditDays = null)
    {
        _storeApi = storeApi;
        _existing = existing;
        if (existing is not null)
        {
            Name = existing.Name;
            ContactPerson = existing.ContactPerson ?? string.Empty;
            Phone = existing.Phone ?? string.Empty;
            Email = existing.Email ?? string.Empty;
            Address = existing.Address ?? string.Empty;
            Ntn = existing.Ntn ?? string.Empty;
            CreditDays = existing.CreditDays?.ToString() ?? string.Empty;
            ReturnWindowDays = existing.ReturnWindowDays?.ToString() ?? string.Empty;
            Notes = existing.Notes ?? string.Empty;
        }
        else
        {
            Name = ContactPerson = Phone = Email = Address = Notes = string.Empty;
            Ntn = ReturnWindowDays = string.Empty;
            CreditDays = creditDays?.ToString() ?? string.Empty; // the shop's usual credit days
        }
    }

    public override string Title => _existing is null ? "New supplier" : $"Edit {_existing.Name}";
    public override double Width => 560;
    public string CreditHint { get; } = "Blank to leave everything unchanged.";

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _contactPerson;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _email;
    [ObservableProperty] private string _address;
    [ObservableProperty] private string _ntn;
    [ObservableProperty] private string _creditDays;
    [ObservableProperty] private string _returnWindowDays;
    [ObservableProperty] private string _notes;

    /// <summary>The saved card, valid after Complete.</summary>
    public SupplierDto? Saved { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Day counts come in two states: a blank box and a typed 0 are
        // not the same. Blank means "this supplier does not have this rule".
        if (!TryDays(ReturnWindowDays, min: 1, out var returnDays))
        {
            Error = "The return window is a number of days, e.g. 90, or empty for no limit.";
            return;
        }
        if (!TryDays(CreditDays, min: 0, out var creditDays))
        {
            Error = "Credit is a number of days to pay, e.g. 30, or empty.";
            return;
        }

        var request = new SupplierUpsertRequest(
            Name, Blank(Phone), Blank(Address), Blank(Notes), _existing?.Version,
            ReturnWindowDays: returnDays, ContactPerson: Blank(ContactPerson), Email: Blank(Email),
            Ntn: Blank(Ntn), CreditDays: creditDays);

        if (!await TryAsync(async () =>
        {
            Saved = _existing is null
                ? await _storeApi.SaveSupplierAsync(request)
                : await _storeApi.UpdateSupplierAsync(_existing.Id, request);
        }))
            return;

        Complete();
    }

    protected override void OnFieldErrors(ApiException ex)
    {
        var message = new[] { "name", "email", "ntn", "creditDays", "returnWindowDays" }
            .Select(ex.Field).FirstOrDefault(v => v is not null);
        if (message is not null) Error = message;
    }

    /// <summary>Blank is no rule; a digit is a rule; anything else is unparseable.</summary>
    public static bool TryDays(string? text, int min, out int? days)
    {
        days = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= min)
        {
            days = value;
            return true;
        }
        return false;
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
