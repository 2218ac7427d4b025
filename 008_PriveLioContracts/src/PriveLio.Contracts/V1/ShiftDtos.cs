/*
 * Immutable record of one cash movement, split into inflow and outflow amounts.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record ShiftCashLineDto(
    DateTime PostedAtUtc, string SourceType, string? DocumentNumber, string Memo,
    decimal In, decimal Out);
