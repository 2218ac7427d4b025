namespace PriveLio.Contracts.V1;

/// <summary>One account's contribution to a Balance Sheet section.</summary>
public sealed record BalanceSheetLineDto(
    string Code,
    string Name,
    decimal Amount,
    string? ParentCode = null);
