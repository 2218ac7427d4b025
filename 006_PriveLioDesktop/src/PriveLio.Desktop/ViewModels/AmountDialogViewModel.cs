using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Asks the cashier how many rupees of a loose item to sell and shows roughly how much that
/// buys.</summary>
public sealed partial class AmountDialogViewModel : DialogViewModel
{
    private readonly string _item;   // what is being weighed, for example "apples"
    private readonly string _unit;   // "kg"
    private readonly decimal? _price; // rupees per that unit

    public AmountDialogViewModel(string item, string unit, decimal? pricePerUnit, decimal? asked = null)
    {
        _item = item; _unit = unit; _price = pricePerUnit;
        _amountText = asked?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty; // the amount asked for last time
    }

    public override string Title => "Sell by amount";
    public override double Width => 460;

    public string Item => _item;

    /// <summary>What the cashier typed, in rupees. Null until there is a good number.</summary>
    public decimal? Amount { get; private set; }

    /// <summary>What the amount works out to, updated as the cashier types.</summary>
    public string Preview
    {
        get
        {
            var unit = _unit.ToUpperInvariant() is "KG" or "G" ? _unit.ToLowerInvariant() : _unit;
            var amount = ParseAmount(AmountText);
            if (amount is null || _price is not (> 0))
                return _price is > 0
                    ? $"Rs {_price.Value.ToString("#,##0.00", CultureInfo.InvariantCulture)} a {unit}."
                    : "This item has no price yet.";

            var weight = decimal.Round(amount.Value / _price.Value, 3, MidpointRounding.AwayFromZero);
            return $"About {weight.ToString("0.000", CultureInfo.InvariantCulture)} {unit} at Rs {_price.Value.ToString("#,##0.00", CultureInfo.InvariantCulture)} a {unit}. "
                 + $"The bill shows the exact {(unit is "kg" or "g" ? "weight" : "quantity")} (to 3 decimals) and what it costs.";
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview))]
    private string _amountText;

    [RelayCommand]
    private void Confirm()
    {
        var value = ParseAmount(AmountText);
        if (value is null) { Error = "Enter the amount in rupees, above 0 and with at most 2 decimals, such as 50 or 120.50."; return; }
        Amount = value;
        Complete();
    }

    /// <summary>What counts as a sellable amount: a number greater than 0 with at most 2 decimals. Null when
    /// the text is not one.</summary>
    public static decimal? ParseAmount(string? text)
    {
        var value = Parse.Decimal(text);
        return value is > 0 && decimal.Round(value.Value, 2) == value.Value ? value : null;
    }
}
