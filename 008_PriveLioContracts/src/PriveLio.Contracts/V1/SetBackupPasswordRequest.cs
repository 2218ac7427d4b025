/*
 * Request record carrying one string, Password, used to set the backup password.
 */
namespace PriveLio.Contracts.V1;

public sealed record SetBackupPasswordRequest(string Password);
