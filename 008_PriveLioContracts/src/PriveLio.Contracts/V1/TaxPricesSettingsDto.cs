namespace PriveLio.Contracts.V1;

/// <summary>
/// The electronic prices-include-tax policy (doctrine §144, AD-12 checkpoint 4), one
/// island bool on the existing general group. Server-supplied at Billing, Rate cards,
/// and Change prices with a fail-closed default — a false value behaves exactly as
/// today, so a failed fetch never alters a counter's totals. Island-scoped, no keys.
/// </summary>
public sealed record TaxPricesSettingsDto(bool PricesIncludeTax, int Version)
{
	public static TaxPricesSettingsDto Default { get; } = new(false, 0);
}
