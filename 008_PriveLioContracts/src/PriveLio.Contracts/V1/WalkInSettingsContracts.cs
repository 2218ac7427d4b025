using System.Text;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// <para>
/// The settings behind walk-in bills and the buyer on a bill. <see cref="Name"/> is what walk-in bills
/// display and print as their customer, up to <see cref="NameMax"/> characters.
/// </para>
/// <para>
/// <see cref="BuyerDetails"/> is how much of who is buying a sale is asked for at the till.
/// <see cref="Off"/> never asks, <see cref="Optional"/> offers, <see cref="Required"/> asks on bills
/// from <see cref="BuyerRequiredFrom"/>.
/// </para>
/// </summary>
public sealed record WalkInSettingsDto(
    string Name,
    string BuyerDetails,
    decimal? BuyerRequiredFrom,
    bool CustomerRequired,
    int Version)
{
    public const string DefaultName = "Walk-in customer";
    public const int NameMax = 40;

    /// <summary>The biggest a "required from" amount can be.</summary>
    public const decimal RequiredFromMax = 100000000m;

    public const string Off = "off";
    public const string Optional = "optional";
    public const string Required = "required";

    public static IReadOnlyList<string> Choices { get; } = [Off, Optional, Required];
    public static WalkInSettingsDto Default { get; } = new(DefaultName, Off, null, false, 0);

    /// <summary>Whether a till asks for the buyer at all.</summary>
    [JsonIgnore]
    public bool AsksForBuyer => BuyerDetails is Optional or Required;

    /// <summary>
    /// Whether a bill of this total has to come out with a buyer on it. Only true under
    /// <see cref="Required"/>, and only once the total reaches <see cref="BuyerRequiredFrom"/>.
    /// </summary>
    public bool BuyerRequiredFor(decimal total)
        => BuyerDetails == Required && BuyerRequiredFrom is { } from && total >= from;
}

/// <param name="Name">Walk-in display and receipt name, printable Latin standard ASCII 1-40 chars.</param>
/// <param name="BuyerDetails">off, optional or required.</param>
/// <param name="BuyerRequiredFrom">The total from which required mode asks for the buyer.</param>
public sealed record SaveWalkInSettingsRequest(
    string Name,
    string BuyerDetails,
    decimal? BuyerRequiredFrom,
    bool CustomerRequired,
    int ExpectedVersion);

/// <summary>
/// Rules every till applies the same to what a buyer is called and how a buyer's phone is written.
/// </summary>
public static class WalkInBuyer
{
    public const int NameMax = 60;
    public const string PhoneExample = "0300-1234567";

    /// <summary>
    /// One way of writing a mobile number, whichever way it was typed (03001234567, 0300-1234567,
    /// (0300) 123 4567 and +92 300 1234567 are one phone). Null when it is not a phone.
    /// </summary>
    public static string? NormalizePhone(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return null;
        var value = typed.Trim();

        // A leading plus is a country code; anywhere else a plus is not a phone number.
        var abroad = value.StartsWith('+');
        var digits = new StringBuilder();
        foreach (var c in abroad ? value[1..] : value)
        {
            if (c is >= '0' and <= '9') digits.Append(c);
            else if (c is not (' ' or '(' or ')' or '-' or '.')) return null;
        }

        var number = digits.ToString();
        var local = abroad
            ? number.StartsWith("92", StringComparison.Ordinal) ? number[2..] : null
            : number.StartsWith("0092", StringComparison.Ordinal) ? number[4..]
            : number.StartsWith("92", StringComparison.Ordinal) && number.Length == 12 ? number[2..]
            : number.StartsWith('0') ? number[1..]
            : number;
        return local is { Length: 10 } && local[0] == '3'
            ? $"0{local[..3]}-{local[3..]}"
            : null;
    }

    /// <summary>
    /// The visible parts of a number, for showing it: Pakistani numbers keep their operator and their
    /// last four digits, anything else shows its last four. A value that is already partly masked is
    /// returned as it is.
    /// </summary>
    public static string? MaskPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        if (phone.Contains('*', StringComparison.Ordinal)) return phone;
        var local = NormalizePhone(phone);
        if (local is not null) return $"{local[..5]}***{local[^4..]}";
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        return digits.Length > 4 ? $"****{digits[^4..]}" : "****";
    }

    /// <summary>The name trimmed, with every run of whitespace made one space (null on blank).</summary>
    public static string? CleanName(string? typed)
        => string.IsNullOrWhiteSpace(typed) ? null : string.Join(' ', typed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>null when the name fits and prints.</summary>
    public static string? NameProblem(string? typed)
    {
        var name = CleanName(typed);
        return name?.Length > NameMax ? $"Keep the buyer's name to {NameMax} characters."
            : name?.Any(char.IsControl) == true ? "The buyer's name has a character that cannot be printed."
            : null;
    }

    /// <summary>The walk-in display name, trimmed and with internal whitespace collapsed. Null only when blank.</summary>
    public static string? CleanWalkInName(string? typed) => CleanName(typed);

    /// <summary>
    /// null when the walk-in name fits and prints. It prints on every walk-in receipt, and a receipt
    /// printer prints '?' for a character it does not know.
    /// </summary>
    public static string? WalkInNameProblem(string? typed)
    {
        var name = CleanWalkInName(typed);
        return name is null ? "Enter the name used for walk-in bills, e.g. Walk-in customer or Cash customer."
            : name.Length > WalkInSettingsDto.NameMax ? $"Keep the name to {WalkInSettingsDto.NameMax} characters."
            : name.Any(c => c is < ' ' or > '~') ? "Use English letters, digits, spaces and punctuation only: the name prints on every walk-in receipt, and a receipt printer prints other characters as ?."
            : null;
    }
}
