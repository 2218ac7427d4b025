/*
 * Request record for posting one party's opening balance, identified by a command id.
 */
namespace PriveLio.Contracts.V1;

public sealed record PostOpeningBalanceRequest(
    Guid CommandId, PartyTypeDto PartyType, Guid PartyId, decimal Amount,
    DateOnly? AsOfDate, string? Notes);
