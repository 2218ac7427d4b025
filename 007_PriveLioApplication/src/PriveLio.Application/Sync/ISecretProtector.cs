namespace PriveLio.Application.Sync;

/// <summary>
/// Protects and unprotects a cloud credential held on this machine.
/// </summary>
public interface ISecretProtector
{
    string Protect(string secret);

    string Unprotect(string protectedSecret);
}
