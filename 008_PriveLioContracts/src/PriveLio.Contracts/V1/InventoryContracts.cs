namespace PriveLio.Contracts.V1;

/// <summary>Response: number of rows updated.</summary>
public sealed record GatewayEventResultsResponse(int Updated);
