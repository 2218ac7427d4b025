/*
 * Identifier-and-name pair for a staff member, listed among audit log options.
 */
namespace PriveLio.Contracts.V1;

public sealed record StaffOptionDto(Guid Id, string Name);
