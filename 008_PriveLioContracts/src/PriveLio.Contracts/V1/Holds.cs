namespace PriveLio.Contracts.V1;

// ── held bills ────────────────────────────────────────────────────────────────

/// <summary>Hold options for held bills.</summary>
/// <param name="MaxPerCounter">
/// Most held bills one counter may have at once; <c>null</c> is no cap. Capped at
/// <see cref="HeldBillSettingsDto.MaxPerCounterLimit"/>.
/// </param>
/// <param name="DiscardAfterHours">Only with <see cref="HeldBillSettingsDto.DiscardAfter"/>: discard after this many hours. Null for the other two.</param>
/// <param name="Version">Optimistic-concurrency version.</param>
public sealed record HeldBillSettingsDto(
    string SeenBy,
    int? MaxPerCounter,
    string Note,
    string Policy,
    int? DiscardAfterHours,
    int Version)
{
    /// <summary>True when held bills are seen by any counter.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyCounterFinishes => SeenBy == AnyCounter;

    /// <summary>True when a note is required.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NoteIsRequired => Note == NoteRequired;

    public static IReadOnlyList<string> SeenByChoices { get; } = [ThisCounter, AnyCounter];
    public static IReadOnlyList<string> NoteChoices { get; } = [NoteOptional, NoteRequired];
    public static IReadOnlyList<string> PolicyChoices { get; } = [Keep, SettleAtClose, DiscardAfter];

    public static HeldBillSettingsDto Default { get; } = new(
        SeenBy: ThisCounter,
        MaxPerCounter: null,
        Note: NoteOptional,
        Policy: Keep,
        DiscardAfterHours: null,
        Version: 0);

    public const string ThisCounter = "this_counter";
    public const string AnyCounter = "any_counter";
    public const string NoteOptional = "optional";
    public const string NoteRequired = "required";
    public const string Keep = "keep";
    public const string SettleAtClose = "settle_at_close";
    public const string DiscardAfter = "discard_after";

    /// <summary>Upper bound for <see cref="MaxPerCounter"/>.</summary>
    public const int MaxPerCounterLimit = 50;

    /// <summary>Upper bound for <see cref="DiscardAfterHours"/>: three days.</summary>
    public const int DiscardAfterHoursMax = 72;
}

/// <summary>
/// Request to save the hold options.
/// <paramref name="ExpectedVersion"/> is the <c>Version</c> the caller last read.
/// </summary>
public sealed record SaveHeldBillSettingsRequest(
    string SeenBy,
    int? MaxPerCounter,
    string Note,
    string Policy,
    int? DiscardAfterHours,
    int ExpectedVersion);

/// <summary>
/// One line of a held bill.
/// </summary>
public sealed record HeldLineInput(
    Guid ProductId,
    Guid UnitId,
    decimal Qty,
    decimal? DiscountPercent = null,
    LineMeasureInput Measure = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    decimal? UnitPrice = null);
