/*
 * Lists recent import batches and opens an import dialog for products, opening stock, customers or
 * suppliers. Closing the dialog reloads the list and selects its first batch. Selecting a batch
 * fetches its detail.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class ImportsViewModel : PageViewModel
{
    private readonly StoreApi api;
    private readonly Session session;

    public ImportsViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell)
    {
        this.api = api;
        this.session = session;
    }

    public override string Title => "Import data";
    public override string Subtitle => "Products, opening stock, customers and suppliers from a spreadsheet saved as CSV";

    public bool CanProducts => session.Can("catalog.edit");
    /// <summary>
    /// Opening stock needs both catalog and stock rights, so it implies CanProducts.
    /// </summary>
    public bool CanOpeningStock => session.Can("catalog.edit") && session.Can("stock.adjust");
    public bool CanParties => session.Can("parties.edit");
    public ObservableCollection<ImportBatchDto> Batches { get; } = new();

    [ObservableProperty]
    private ImportBatchDto? _selected;

    [ObservableProperty]
    private ImportBatchDto? _detail;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        Batches.Clear();
        // With neither right, the list stays empty and the store PC is not asked.
        if (!CanProducts && !CanParties)
        {
            return;
        }

        foreach (var batch in await api.ImportsAsync(30))
        {
            Batches.Add(batch);
        }
    });

    /// <summary>
    /// Any unrecognised kind, including a null one, opens a products import.
    /// </summary>
    [RelayCommand]
    private Task ImportAsync(string kind) => OpenAsync(kind switch
    {
        "openingstock" => ImportKindDto.OpeningStock,
        "customers" => ImportKindDto.Customers,
        "suppliers" => ImportKindDto.Suppliers,
        _ => ImportKindDto.Products,
    });

    private async Task OpenAsync(ImportKindDto kind)
    {
        // Runs whatever the dialog's result, so a cancelled dialog still reloads the list.
        await Shell.ShowDialogAsync(new ImportDialogViewModel(api, kind));
        await LoadAsync();
        Selected = Batches.FirstOrDefault();
    }

    partial void OnSelectedChanged(ImportBatchDto? value)
    {
        // Cleared first, so the previous batch's detail never shows while the next one loads or
        // when nothing is selected.
        Detail = null;
        if (value is null)
        {
            return;
        }

        _ = RunAsync(async () => Detail = await api.ImportAsync(value.Id));
    }
}
