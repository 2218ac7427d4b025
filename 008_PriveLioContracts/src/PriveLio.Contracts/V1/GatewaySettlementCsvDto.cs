namespace PriveLio.Contracts.V1;

/// <summary>
/// A settlement parsed from a gateway CSV file (D/S-034). The settlement rows travel as a structured
/// <see cref="GatewaySettlementRequest"/>; the totals and line count double-check the file.
/// </summary>
public sealed record GatewaySettlementCsvDto(
    GatewaySettlementRequest Settlement,
    int Lines,
    decimal Gross,
    decimal Fee,
    decimal FeeTax,
    decimal Net);
