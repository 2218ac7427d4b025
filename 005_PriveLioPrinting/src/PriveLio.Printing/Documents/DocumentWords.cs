using PriveLio.Contracts.V1;
using System.Globalization;

namespace PriveLio.Printing;

/// <summary>
/// One way for any document — receipt, list, report, label — to print in
/// English, Urdu, or English over Urdu: the retailer's <c>Documents:*</c>
/// setting (<see cref="DocumentSettingsDto"/>) choosing among the words that
/// <see cref="ReceiptWords"/> keeps. A retailer who leaves every document
/// english gets the English words and the default formats. Digits stay western
/// (they are codes and quantities); currency and dates are written out whole
/// where a set needs them.
/// </summary>
public sealed class DocumentWords
{
    private static readonly TimeZoneInfo Karachi = ResolveKarachi();
    private readonly ReceiptWords _words;

    /// <summary>Every document's words in <paramref name="language"/> (<c>en</c> | <c>ur</c> | <c>both</c>), formatted <paramref name="format"/>.</summary>
    public DocumentWords(string language, DocumentFormat? format = null)
    {
        Language = ReceiptLanguages.All.Contains(language ?? string.Empty) ? language! : ReceiptLanguages.English;
        Format = format ?? DocumentFormat.Default;
        _words = new ReceiptWords(Language);
    }

    /// <summary>English — the words every default build and test document uses.</summary>
    public static DocumentWords English { get; } = new(ReceiptLanguages.English);

    /// <summary>The store's document words: its language, its currency and date formats.</summary>
    public static DocumentWords For(StoreInfoDto? store) => For(store?.Documents);

    /// <summary>The words for a documents block alone, for one builder serving stores of both.</summary>
    public static DocumentWords For(DocumentSettingsDto? documents) => documents is null
        ? English
        : new DocumentWords(documents.Language, documents.Format());

    /// <summary>
    /// Reports only: the <b>reading</b> language, <c>en</c> | <c>ur</c> | <c>both</c>,
    /// and nothing else — the store's formats are not carried.
    /// </summary>
    public static DocumentWords ForReports(StoreInfoDto? store)
    {
        var documents = store?.Documents;
        return documents is null ? English : ForReports(documents.Language);
    }

    /// <summary>Reports only; an unknown value stays English, as everywhere else.</summary>
    public static DocumentWords ForReports(string? language)
    {
        var user = language is "ur" or "both" ? language : ReceiptLanguages.English;
        return user == ReceiptLanguages.English ? English : new DocumentWords(user);
    }

    /// <summary>The language in use — <c>en</c> | <c>ur</c> | <c>both</c>.</summary>
    public string Language { get; }

    /// <summary>The document's own formatting.</summary>
    public DocumentFormat Format { get; }

    /// <summary>Whether this is the build every existing test and document uses.</summary>
    public bool IsDefault => Language == ReceiptLanguages.English && Format.IsDefault;

    /// <summary>Whether the words in use are Urdu, as <see cref="ReceiptWords"/> reports it.</summary>
    public bool IsUrdu => _words.IsUrdu;

    /// <summary>True only for Urdu; <c>both</c> already leads with the English line, so it needs no flip.</summary>
    public bool IsRightToLeft => Language == ReceiptLanguages.Urdu;

    /// <summary>True for Urdu and for Urdu over English — the two that print Urdu letters.</summary>
    public bool HasUrdu => Language is ReceiptLanguages.Urdu or ReceiptLanguages.Both;

    /// <summary>
    /// Prints <paramref name="text"/> the way the store's reading direction needs,
    /// and only for it. <c>en</c> is not touched at all (a missing text prints as
    /// empty); an RTL document wraps its words in an isolate so their punctuation
    /// and their numbers stay together; and a document with both languages keeps
    /// its Urdu runs together.
    /// </summary>
    public string Print(string text)
    {
        if (IsRightToLeft) return DocumentBidi.Isolate(text);
        // English is never touched — a string with no Urdu in it needs no isolate,
        // and adding one is a byte the common case must not pay for.
        return !HasUrdu ? text ?? string.Empty : DocumentBidi.IsolateUrdu(text);
    }

    /// <summary>A label in the language in use.</summary>
    public string this[ReceiptWord word] => _words[word];

    /// <summary>A label with one value (a name, a date) in its place.</summary>
    public string Phrase(ReceiptWord word, string value) => _words.Phrase(word, value);

    /// <summary>A label with its values filled in, invariantly, in the language in use; both languages are joined with a slash.</summary>
    public string Phrase(ReceiptWord word, params object[] values)
    {
        string Fill(string text) => string.Format(CultureInfo.InvariantCulture, text, values);
        return Language switch
        {
            ReceiptLanguages.Urdu => Fill(word.Urdu),
            ReceiptLanguages.Both => $"{Fill(word.English)} / {Fill(word.Urdu)}",
            _ => Fill(word.English),
        };
    }

    /// <summary>A word as the document prints it: one language, or both, the English first.</summary>
    public string Sentence(ReceiptWord word) => Language switch
    {
        ReceiptLanguages.Urdu => word.Urdu,
        ReceiptLanguages.Both => $"{word.English} {word.Urdu}",
        _ => word.English,
    };

    /// <summary>An amount, in the store's own format — no currency sign attached.</summary>
    public string Money(decimal value) => Format.Money(value);

    /// <summary><c>Rs 1,234.50</c> — the amount with the rupee sign in front.</summary>
    public string Rs(decimal value) => "Rs " + Format.Money(value);

    /// <summary>A quantity, in the store's own format.</summary>
    public string Qty(decimal value) => Format.Qty(value);

    /// <summary>A calendar date, in the store's own date format.</summary>
    public string Date(DateOnly date) => Format.Date(date);

    /// <summary>A UTC instant as the store's own clock reads it.</summary>
    public string LocalTime(DateTime utc)
    {
        var kind = utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return Format.DateAndTime(TimeZoneInfo.ConvertTimeFromUtc(kind, Karachi));
    }

    /// <summary>
    /// A range as one line — an open end reads as the word for "from"/"up to", and a
    /// closed range collapses to the date it still is.
    /// </summary>
    public string Range(DateOnly? from, DateOnly? to)
    {
        if (from is DateOnly a && to is DateOnly b)
            return a == b ? Date(a) : Language switch
            {
                ReceiptLanguages.Urdu => $"{Date(a)} سے {Date(b)} تک",
                ReceiptLanguages.Both => $"{Date(a)} to {Date(b)} / {Date(a)} سے {Date(b)} تک",
                _ => $"{Date(a)} to {Date(b)}",
            };
        return from is DateOnly f ? Phrase(DocumentText.FromDate, Date(f))
            : to is DateOnly u ? Phrase(DocumentText.UpToDate, Date(u))
            : this[DocumentText.AllDates];
    }

    /// <summary>A tender's name in the language in use.</summary>
    public string Tender(TenderDto tender) => this[ReceiptText.Tender(tender)];

    private static TimeZoneInfo ResolveKarachi()
    {
        if (TimeZoneInfo.TryFindSystemTimeZoneById("Asia/Karachi", out var iana)) return iana;
        if (TimeZoneInfo.TryFindSystemTimeZoneById("Pakistan Standard Time", out var windows)) return windows;
        return TimeZoneInfo.CreateCustomTimeZone("PKT", TimeSpan.FromHours(5), "Pakistan", "PKT");
    }
}
