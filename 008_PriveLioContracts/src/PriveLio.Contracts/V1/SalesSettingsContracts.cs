namespace PriveLio.Contracts.V1;

/// <summary>
/// How much a cashier may take off what a customer pays, as a percent. Ten lets an order go through at
/// 90% of its total.
/// </summary>
public sealed record SalesSettingsDto(decimal MaxDiscountPercent, int Version)
{
    public static SalesSettingsDto Default { get; } = new(10m, 0);
}

public sealed record SaveSalesSettingsRequest(
    decimal MaxDiscountPercent,
    int ExpectedVersion);
