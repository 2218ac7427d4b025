/*
 * Holds one billing scale's health snapshot: last contact and collection times, pending and failed
 * counts.
 */
namespace PriveLio.Contracts.V1;

public sealed record BillingScaleHealthDto(
    Guid Id,
    string Name,
    string State,
    DateTime? LastContactAtUtc,
    DateTime? LastCollectAtUtc,
    int RecordsToReview,
    int RecordsWaiting,
    int ItemsFailed,
    string LastError
);
