namespace PriveLio.Contracts.V1;

/// <summary>
/// A generated gateway settlement CSV the POS operator downloads and hands to the finance gateway (D/S-034).
/// <see cref="FileName"/> is the suggested download name; <see cref="Lines"/> and the totals describe the file's content.
/// </summary>
public sealed record GatewaySettlementFileDto(
    string FileName,
    string Csv,
    int Lines,
    decimal Gross,
    decimal Fee,
    decimal FeeTax,
    decimal Net);
