namespace PriveLio.Contracts.V1;

/// <summary>Create-or-update request for a supplier. Omit <see cref="ExpectedVersion"/> to create.</summary>
public sealed record SupplierUpsertRequest(
    string Name,
    string? Phone,
    string? Address,
    string? Notes,
    int? ExpectedVersion = null,
    int? ReturnWindowDays = null,
    string? ContactPerson = null,
    string? Email = null,
    string? Ntn = null,
    int? CreditDays = null);
