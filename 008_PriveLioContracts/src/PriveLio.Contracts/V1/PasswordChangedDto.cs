/*
 * Response record giving how many other sessions a password change ended.
 */
namespace PriveLio.Contracts.V1;

public sealed record PasswordChangedDto(int OtherSessionsEnded);
