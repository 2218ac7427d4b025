using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Finds a bill by its number, for a return.
/// </summary>
public sealed partial class FindBillDialogViewModel : DialogViewModel
{
    private readonly StoreApi api;

    public FindBillDialogViewModel(StoreApi api)
    {
        this.api = api;
        _number = string.Empty;
    }

    public override string Title => "New return: find the bill";
    public override double Width => 480;

    /// <summary>The bill, set when the dialog completes.</summary>
    public SaleDto? Found { get; private set; }

    [ObservableProperty] private string _number;

    [RelayCommand]
    private async Task FindAsync()
    {
        var number = Number.Trim();
        if (number.Length == 0) { Error = "Type or scan the bill's number."; return; }

        if (await TryAsync(async () => Found = await FindAsync(number)) && Found is not null)
            Complete();
    }

    /// <summary>Looks the bill up by its exact number; when none has it, searches the sales and
    /// takes the bill only if exactly one matches.</summary>
    private async Task<SaleDto?> FindAsync(string number)
    {
        try
        {
            return await api.SaleByNumberAsync(number);
        }
        catch (ApiException notFound) when (notFound.Status == 404)
        {
            var page = await api.SalesAsync(default, default, number, null, default, default, default, 1, 5, null);
            switch (page.Total)
            {
                case 0:
                    Error = $"No bill has the number {number}.";
                    return null;
                case 1:
                    return await api.SaleAsync(page.Items[0].Id);
                default:
                    Error = $"{page.Total} bills match {number}. Type more of the number, or scan the receipt's barcode.";
                    return null;
            }
        }
    }
}
