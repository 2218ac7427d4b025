namespace PriveLio.Contracts.V1;

// === Settings — document display (ADL: Settings, Part B) =====================
// The contract exposes only three admin choices. [ADL: DL-22] [ADL: DL-23]

/// <summary>
/// The admin's document-display choices; Version is the optimistic-concurrency
/// token (ADL §1.9). The format lists travel with the settings so client and
/// server can never disagree about which values are possible.
/// </summary>
public sealed record DocumentSettingsDto(
    string Language,
    string DateFormat,
    string NumberGrouping,
    int Version)
{
    public const string DayMonthYear = "dd-MM-yyyy";
    public const string DayNameYear = "dd MMM yyyy";
    public const string Western = "western";
    public const string SouthAsian = "south_asian";

    public static IReadOnlyList<string> DateFormats { get; } =
        [DayMonthYear, DayNameYear];

    public static IReadOnlyList<string> NumberGroupings { get; } =
        [Western, SouthAsian];

    public static DocumentSettingsDto Default { get; } =
        new("en", DayMonthYear, Western, 0);

    /// <summary>
    /// The presentation the admin chose, with anything that isn't one of the
    /// options above folded back to the default.
    /// </summary>
    public DocumentFormat Format() => new(
        DateFormats.Contains(DateFormat) ? DateFormat : DayMonthYear,
        NumberGroupings.Contains(NumberGrouping) ? NumberGrouping : Western);
}

/// <summary>
/// PUT /api/settings/documents — server-validated. The three values are choices
/// from a closed list.
/// ExpectedVersion is the optimistic-concurrency token (ADL §1.9).
/// </summary>
public sealed record SaveDocumentSettingsRequest(
    string Language,
    string DateFormat,
    string NumberGrouping,
    int ExpectedVersion);
