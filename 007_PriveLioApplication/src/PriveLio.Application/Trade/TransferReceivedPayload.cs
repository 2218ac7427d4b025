using System.Text.Json.Serialization;

namespace PriveLio.Application.Trade;

/// <summary>Payload for an accepted inbound transfer receipt event.</summary>
/// <param name="TransferId">The receiving transfer identifier.</param>
/// <param name="ReceiptNumber">The immutable receipt number.</param>
/// <param name="ReceivedValue">The accepted receipt value.</param>
/// <param name="Short">Whether the receipt closed short.</param>
/// <param name="Note">The receipt note.</param>
/// <param name="Lines">The persisted receipt lines.</param>
/// <param name="LocationId">The receiving location identifier, when available.</param>
/// <param name="LocationName">The receiving location name.</param>
/// <param name="BusinessDate">The submitted receipt business date.</param>
/// <param name="StaffId">The submitting staff identifier.</param>
/// <param name="StaffName">The submitting staff display name.</param>
/// <param name="CommandId">The originating receipt command identifier.</param>
internal sealed record TransferReceivedPayload(
    Guid TransferId,
    string? ReceiptNumber,
    decimal ReceivedValue,
    bool Short,
    string? Note,
    IReadOnlyList<TransferReceivedLinePayload> Lines,
    Guid? LocationId = null,
    string? LocationName = null,
    DateOnly? BusinessDate = null,
    Guid? StaffId = null,
    string? StaffName = null,
    Guid? CommandId = null);
