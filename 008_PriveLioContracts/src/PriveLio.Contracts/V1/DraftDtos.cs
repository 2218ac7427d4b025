namespace PriveLio.Contracts.V1;

/// <summary>One saved draft.</summary>
public sealed record DraftSummaryDto(
    Guid Id,
    string Kind,
    string Title,
    Guid? SupplierId,
    int LineCount,
    decimal? Amount,
    int Version,
    string CreatedBy,
    DateTime CreatedAtUtc,
    string UpdatedBy,
    DateTime UpdatedAtUtc,
    bool IsMine,
    int ProblemCount);

/// <summary>One line of a draft sheet.</summary>
public sealed record DraftLineDto(
    int LineNo,
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Description,
    string UnitCode,
    string UnitName,
    decimal Factor,
    string BaseUnitCode);

/// <summary>A problem found on a draft sheet.</summary>
public sealed record DraftProblemDto(
    string Code,
    string Message,
    int? LineNo = null,
    Guid? ProductId = null);
