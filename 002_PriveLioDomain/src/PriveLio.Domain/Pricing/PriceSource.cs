/*
 * Where a line price came from, numbered 1 to 9, so 0 names none.
 */
namespace PriveLio.Domain.Pricing;

public enum PriceSource
{
    ManualOverride = 1,
    CustomerContract = 2,
    TierPrice = 3,
    StandardPrice = 4,
    DerivedFromBaseUnit = 5,
    Order = 6,
    PriceList = 7,
    QuantityBreak = 8,
    Promotion = 9,
}
