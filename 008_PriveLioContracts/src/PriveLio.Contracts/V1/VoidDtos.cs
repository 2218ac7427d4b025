/*
 * Sealed positional records that carry a void request in, and the recorded void details with cash
 * back out.
 */
namespace PriveLio.Contracts.V1;

public sealed record VoidDocumentRequest(Guid CommandId, string Reason, Guid? CounterId = null);

public sealed record DocumentVoidDto(
    DateTime VoidedAtUtc,
    string VoidedBy,
    string Reason,
    decimal CashBack,
    string? JournalNumber = null);
