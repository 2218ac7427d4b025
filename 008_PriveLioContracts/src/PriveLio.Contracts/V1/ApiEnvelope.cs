namespace PriveLio.Contracts.V1;

/// <summary>Stable machine error shape. Codes are part of the contract.</summary>
public sealed record ApiError(string Code, string Message, IReadOnlyDictionary<string, object?>? Details, string CorrelationId = "");

public sealed record ErrorEnvelope(ApiError Error);

public sealed record Paged<T>(IReadOnlyList<T> Items, int Page, int PageSize, int Total);
