/*
 * Holds one scale barcode layout as editable text fields and rebuilds a readable summary whenever
 * a digit count, the kind, the unit or the check-digit flag changes. From copies a DTO into a new
 * row, writing numbers as invariant-culture text and mapping an unknown kind or unit to the first
 * option. ToDto parses the three counts back, stores per-field errors and returns null while any
 * of them fails.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One scale barcode layout being edited. Its numbers are held as text and parsed when the layout
/// is turned back into a DTO.
/// </summary>
public sealed partial class ScaleLayoutRow : ObservableObject
{
    public static readonly IReadOnlyList<ChoiceOption> Kinds =
    [
        new("weight", "Weight"),
        new("price", "Price only"),
    ];

    public static readonly IReadOnlyList<ChoiceOption> WeightUnits =
    [
        new("kg", "kg"),
        new("g", "grams"),
    ];

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private string _prefix = "21";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private string _itemCodeLength = "5";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private string _valueLength = "5";
    /// <summary>
    /// Changing the kind also raises IsWeight and DecimalsHint, since both are worked out from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary), nameof(IsWeight), nameof(DecimalsHint))]
    private ChoiceOption _kind = Kinds[0];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private string _valueDecimals = "3";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary), nameof(DecimalsHint))]
    private ChoiceOption _weightUnit = WeightUnits[0];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private bool _valueCheckDigit;
    [ObservableProperty] private bool _active = true;
    [ObservableProperty] private ErrorBag _errors = ErrorBag.Empty;

    public bool IsWeight => Kind.Value == "weight";

    public string DecimalsHint => IsWeight
        ? WeightUnit.Value == "g" ? "0: grams are whole" : "3 = grams, 0 = whole kg"
        : "2 = paisa, 0 = whole rupees";

    /// <summary>What the layout amounts to, worked out as the user types it.</summary>
    public string Summary
    {
        get
        {
            // NumberStyles.None rejects signs, thousands separators and decimal points, so "-5" or
            // "5.0" count as not entered; only the outer whitespace is trimmed first.
            static int? Number(string s) => int.TryParse(s.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null;

            var itemCode = Number(ItemCodeLength);
            var value = Number(ValueLength);
            if (itemCode is null || value is null)
                return "Enter the digit counts.";

            // prefix, item code, optional check digit, value, overall check digit
            var total = Prefix.Trim().Length + itemCode.Value + (ValueCheckDigit ? 1 : 0) + value.Value + 1;
            var thing = IsWeight ? $"weight in {WeightUnit.Label}" : "price";
            // The decimals part appears only when the text parses to more than zero, and it uses
            // the singular for exactly one.
            var decimals = Number(ValueDecimals) is { } d and > 0 ? $", {d} decimal{(d == 1 ? "" : "s")}" : string.Empty;

            // With the defaults, prefix "21", item code 5, no value check digit and value 5, the
            // total is 2 + 5 + 0 + 5 + 1 = 13, so the note is left off.
            return $"{Prefix.Trim()} · item code {itemCode} · "
                 + $"{(ValueCheckDigit ? "1 check digit (skipped) · " : string.Empty)}"
                 + $"{thing} {value.Value}{decimals} · check digit = {total} digits"
                 + (total == 13 ? string.Empty : " (a label has 13)");
        }
    }

    /// <summary>
    /// Kind and unit are matched after trimming and lowercasing; a null or unmatched value falls
    /// back to the first option.
    /// </summary>
    public static ScaleLayoutRow From(ScaleLabelLayoutDto d) => new()
    {
        Name = d.Name,
        Prefix = d.Prefix,
        ItemCodeLength = d.ItemCodeLength.ToString(CultureInfo.InvariantCulture),
        ValueLength = d.ValueLength.ToString(CultureInfo.InvariantCulture),
        Kind = Kinds.FirstOrDefault(k => k.Value == d.Kind?.Trim().ToLowerInvariant()) ?? Kinds[0],
        ValueDecimals = d.ValueDecimals.ToString(CultureInfo.InvariantCulture),
        WeightUnit = WeightUnits.FirstOrDefault(u => u.Value == d.WeightUnit?.Trim().ToLowerInvariant()) ?? WeightUnits[0],
        ValueCheckDigit = d.ValueCheckDigit,
        Active = d.Active,
    };

    public ScaleLabelLayoutDto? ToDto()
    {
        var errors = new Dictionary<string, string>();

        // A failed parse records a message under the field key and returns 0, which never reaches
        // a DTO because any error makes ToDto return null.
        int Whole(string text, string field)
        {
            if (int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                return value;
            errors[field] = "Enter a whole number.";
            return 0;
        }

        var itemCodeLength = Whole(ItemCodeLength, "itemCodeLength");
        var valueLength = Whole(ValueLength, "valueLength");
        var valueDecimals = Whole(ValueDecimals, "valueDecimals");

        // Errors is replaced on every call, so a successful parse clears the messages from an
        // earlier failed one.
        Errors = new ErrorBag(errors);
        if (errors.Count > 0)
            return null;

        // Price layouts always send "kg" whatever unit is selected; name and prefix are trimmed
        // but not checked here.
        return new ScaleLabelLayoutDto(
            Name.Trim(),
            Prefix.Trim(),
            itemCodeLength,
            valueLength,
            Kind.Value,
            valueDecimals,
            IsWeight ? WeightUnit.Value : "kg",
            ValueCheckDigit,
            Active);
    }
}
