/*
 * Defines an immutable request record carrying the current and new passwords.
 */
namespace PriveLio.Contracts.V1
{
    public sealed record ChangeMyPasswordRequest(string CurrentPassword, string NewPassword);
}
