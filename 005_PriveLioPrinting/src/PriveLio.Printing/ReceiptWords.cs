using System.Globalization;
using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// Hands out the wording for a receipt in the right language or languages:
/// English only, Urdu only, or both, the English first and the Urdu after it.
/// </summary>
public sealed class ReceiptWords
{

    private readonly string _language;

    public ReceiptWords(string language) => _language = language;

    public static ReceiptWords For(ReceiptSettingsDto settings) => new(settings.Language);

    public static ReceiptWords English { get; } = new("en");

    public bool IsEnglish => _language is not "ur" and not "both";
    public bool IsUrdu => _language is "ur";
    public bool IsBoth => _language is "both";

    /// <summary>
    /// One word in the chosen language or languages. Bilingual puts the
    /// English before the Urdu.
    /// </summary>
    public string this[ReceiptWord word] =>
        IsUrdu ? word.Urdu : IsBoth ? word.English + " / " + word.Urdu : word.English;

    /// <summary>A labelled figure, "Bill 1042", "Change 50.00".</summary>
    public string With(ReceiptWord word, object value) => $"{this[word]} {value}";

    /// <summary>A label and its value, "Cashier: Ali".</summary>
    public string Colon(ReceiptWord word, string value) => this[word] + ": " + value;

    /// <summary>
    /// Several lines, one per language shown, for a fixed notice.
    /// </summary>
    public IEnumerable<string> Lines(ReceiptWord word, string? value = null)
    {
        if (!IsUrdu)
        {
            yield return value is null ? word.English : string.Format(CultureInfo.InvariantCulture, word.English, value);
        }
        if (!IsEnglish)
        {
            yield return value is null ? word.Urdu : string.Format(CultureInfo.InvariantCulture, word.Urdu, value);
        }
    }

    /// <summary>Two facts in one line, for example "VOIDED, By".</summary>
    public string Pair(ReceiptWord first, ReceiptWord second, string? value = null)
    {
        string English = first.English + ", " + Fill(second.English);
        string Urdu = first.Urdu + "، " + Fill(second.Urdu);
        return IsUrdu ? Urdu : IsBoth ? English + " / " + Urdu : English;

        string Fill(string text) => value is null ? text : string.Format(CultureInfo.InvariantCulture, text, value);
    }

    /// <summary>
    /// A sentence that is not a table cell, with the value filled in, for
    /// example "12 ready, rest awaited".
    /// </summary>
    public string Phrase(ReceiptWord word, string? value = null)
    {
        string Fill(string text) => value is null ? text : string.Format(CultureInfo.InvariantCulture, text, value);
        return IsUrdu ? Fill(word.Urdu) : IsBoth ? Fill(word.English) + " / " + Fill(word.Urdu) : Fill(word.English);
    }

}
