namespace PriveLio.Contracts.V1;

/// <summary>
/// A gateway settlement CSV file to parse (D/S-034). <see cref="FileName"/> is optional.
/// </summary>
public sealed record ParseGatewaySettlementCsvRequest(string Csv, string? FileName = null);
