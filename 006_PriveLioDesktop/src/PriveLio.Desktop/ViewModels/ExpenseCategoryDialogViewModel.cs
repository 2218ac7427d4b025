/*
 * Edits an expense category in a dialog, with its name and active flag taken from an existing
 * category or from defaults for a new one. Confirming clears old errors, checks the name locally,
 * then sends either an update or an add through the base class's TryAsync. The returned category
 * goes in Saved. Field errors from the server come back through OnFieldErrors.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Adding an expense category, or changing one you already have.</summary>
/// <remarks>
/// A new category gets its own ledger account under
/// <c>6000</c>, so it shows up in profit and loss by name. Built-in ones keep
/// their account and cannot be renamed here.
/// </remarks>
public sealed partial class ExpenseCategoryDialogViewModel : DialogViewModel
{
    private readonly StoreApi api;
    /// <summary>
    /// Null means the dialog adds a category, otherwise it edits this one, and Title, LedgerText
    /// and ConfirmAsync all branch on that.
    /// </summary>
    private readonly ExpenseCategoryDto? existing;

    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private ErrorBag _fieldErrors;

    public ExpenseCategoryDialogViewModel(StoreApi api, ExpenseCategoryDto? existing)
    {
        this.api = api;
        this.existing = existing;
        _name = existing?.Name ?? string.Empty;
        // A new category starts switched on.
        _isActive = existing?.IsActive ?? true;
        _fieldErrors = ErrorBag.Empty;
    }

    public override string Title => existing is null ? "Add an expense category" : $"Change {existing.Name}";

    public override double Width => 480;

    public bool IsNew => existing is null;

    public bool IsBuiltIn => existing?.IsBuiltIn == true;

    public bool CanRename => !IsBuiltIn;

    public string LedgerText => existing switch
    {
        null => "Gets its own ledger account under 6000 Operating expenses (6000-01, 6000-02 ...), so profit and loss lists it by name.",
        {
            IsBuiltIn: false
        } item => $"Ledger account {item.AccountCode}. Renaming it renames that account; expenses already recorded stay in it.",
        { } item => $"Built in, on ledger account {item.AccountCode}. It keeps its name; switched off, it is no longer offered for new expenses."
    };

    public ExpenseCategoryDto? Saved { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        FieldErrors = ErrorBag.Empty;

        // Built-in categories skip this check because their own stored name is sent instead of
        // Name.
        if (!IsBuiltIn && string.IsNullOrWhiteSpace(Name))
        {
            FieldErrors = new ErrorBag(new Dictionary<string, string>
            {
                ["name"] = "Name the category, e.g. Packing material or Staff meals."
            });
            return;
        }

        // Complete runs only when TryAsync returns true, so a failed call leaves the dialog open.
        if (await TryAsync(async () =>
        {
            Saved = existing is not null
                ? await api.UpdateExpenseCategoryAsync(
                    existing.Code,
                    new UpdateExpenseCategoryRequest(existing.IsBuiltIn ? existing.Name : Name, IsActive, existing.Version))
                : await api.AddExpenseCategoryAsync(new AddExpenseCategoryRequest(Name, IsActive));
        }))
            Complete();
    }

    /// <summary>
    /// Replaces the whole bag with the error details from the API.
    /// </summary>
    protected override void OnFieldErrors(ApiException ex) =>
        FieldErrors = ErrorBag.From(ex.Error.Details);
}
