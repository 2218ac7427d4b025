/*
 * Immutable record for one dashboard activity entry, holding its UTC time, action, label and Who
 * value.
 */
namespace PriveLio.Contracts.V1;

public sealed record DashboardActivityDto(
    DateTime AtUtc,
    string Action,
    string Label,
    string Who);
