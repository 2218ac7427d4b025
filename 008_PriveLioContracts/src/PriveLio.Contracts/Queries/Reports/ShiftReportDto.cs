namespace PriveLio.Contracts.V1;

/// <summary>One row in a per-tender breakdown.</summary>
public sealed record TenderTotalDto(TenderDto Tender, decimal Amount);
