
namespace PriveLio.Contracts.V1;

/// <summary>The shop's counters with their starting tier — the counters screen lists these
/// with a tier selector, so a cashier moves a counter's starting price without leaving the
/// screen.</summary>
public sealed record CounterPriceDto(Guid CounterId, string Code, string Name, PriceTierDto StartingTier);

/// <summary>One counter's starting tier in a save.</summary>
public sealed record CounterPriceInput(Guid CounterId, PriceTierDto StartingTier);

/// <summary>
/// The price-mode settings as one body — <paramref name="Counters"/> is empty when the save
/// must not touch the counter flow. <paramref name="ExpectedVersion"/> is the settings row's
/// version (<c>0</c> when no row exists yet), so a second open page or terminal reports the
/// change instead of overwriting it.
/// </summary>
public sealed record SavePriceModeSettingsRequest(
    string Mode,
    bool WholesaleNeedsCustomer,
    IReadOnlyList<CounterPriceInput> Counters,
    int ExpectedVersion);
