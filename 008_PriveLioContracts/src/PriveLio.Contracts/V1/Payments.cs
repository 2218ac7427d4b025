/*
 * Defines the request for posting a payment to a party and the record returned once it is posted.
 * The request names the tender, an optional money account and optional allocations. The response
 * reports the party's balance and advance after posting, plus any settlements.
 */
namespace PriveLio.Contracts.V1;

public sealed record PostPartyPaymentRequest(
    Guid CommandId, PartyTypeDto PartyType, Guid PartyId,
    decimal Amount, TenderDto Tender, string? Reference,
    Guid? CounterId, string? Notes,
    PaymentPurposeDto Purpose = PaymentPurposeDto.Settlement,
    Guid? MoneyAccountId = null,
    System.Collections.Generic.IReadOnlyList<PaymentAllocationInput>? Allocations = null)
{
        public PaymentPurposeDto Purpose { get; init; } = Purpose;

        // Omitted from JSON when unset.
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public Guid? MoneyAccountId { get; init; } = MoneyAccountId;

        /// <summary>
        /// Only a null list is left out; an empty list is still written as an empty JSON array.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public System.Collections.Generic.IReadOnlyList<PaymentAllocationInput>? Allocations { get; init; } = Allocations;
}

/// <summary>
/// Callers may leave off the trailing arguments, and then Purpose reads as Settlement, AdvanceAfter
/// as zero, and the rest as null.
/// </summary>
public sealed record PartyPaymentDto(
    Guid Id, string Number, PartyTypeDto PartyType, Guid PartyId, string PartyName,
    decimal Amount, TenderDto Tender, string? Reference,
    DateOnly BusinessDate, DateTime PostedAtUtc, decimal BalanceAfter,
    PaymentPurposeDto Purpose = PaymentPurposeDto.Settlement,
    decimal AdvanceAfter = 0,
    Guid? MoneyAccountId = null,
    string? MoneyAccount = null,
    System.Collections.Generic.IReadOnlyList<SettlementDto>? Settled = null);
