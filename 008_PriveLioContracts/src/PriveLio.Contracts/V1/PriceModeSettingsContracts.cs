namespace PriveLio.Contracts.V1;

/// <summary>
/// <para>
/// Whether a till sells at one price or two: retail only, retail and wholesale, or wholesale only.
/// </para>
/// <para>
/// <see cref="WholesaleNeedsCustomer"/> says whether a wholesale sale needs a customer.
/// </para>
/// <para>
/// <see cref="Counters"/> says which tier a till opens on, per till.
/// </para>
/// </summary>
public sealed record PriceModeSettingsDto(
    string Mode,
    bool WholesaleNeedsCustomer,
    IReadOnlyList<CounterPriceDto> Counters,
    int Version)
{
    public const string Retail = "retail";
    public const string RetailAndWholesale = "retail_and_wholesale";
    public const string Wholesale = "wholesale";

    public static IReadOnlyList<string> Choices { get; } = [Retail, RetailAndWholesale, Wholesale];
    public static PriceModeSettingsDto Default { get; } = new(Retail, false, [], 0);

    /// <summary>The tier the till opens on, retail when the till has none set.</summary>
    public PriceTierDto CounterTier(Guid? counterId)
        => Counters.FirstOrDefault(c => c.CounterId == counterId)?.StartingTier ?? PriceTierDto.Retail;

    /// <summary>Wholesale when the customer, the till or the mode says so, else retail.</summary>
    public PriceTierDto StartingTier(PriceTierDto? customerTier, Guid? counterId)
        => StartingTier(Mode, customerTier, CounterTier(counterId));

    /// <summary>
    /// What a cart costs before the operator does anything. A wholesale customer gets wholesale
    /// even in retail-only mode.
    /// </summary>
    public static PriceTierDto StartingTier(string mode, PriceTierDto? customerTier, PriceTierDto counterTier)
        => customerTier == PriceTierDto.Wholesale || counterTier == PriceTierDto.Wholesale
            || mode == Wholesale ? PriceTierDto.Wholesale : PriceTierDto.Retail;

    /// <summary>
    /// Whether the switch is on the screen at all: in every mode but retail, and on a till that
    /// opens on wholesale.
    /// </summary>
    public bool ShowsSwitch(Guid? counterId) => Mode != Retail || CounterTier(counterId) == PriceTierDto.Wholesale;
}
