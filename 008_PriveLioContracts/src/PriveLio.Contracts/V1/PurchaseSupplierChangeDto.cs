namespace PriveLio.Contracts.V1;

/// <summary>
/// A past supplier move, for the purchase's detail page.
/// </summary>
public sealed record PurchaseSupplierChangeDto(
    DateTime ChangedAtUtc,
    string FromSupplier,
    string ToSupplier,
    decimal Amount,
    string Reason,
    string ChangedBy,
    string? JournalNumber = null);
