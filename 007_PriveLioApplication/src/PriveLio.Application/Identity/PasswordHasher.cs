/*
 * Hash salts and stretches a password and packs the iteration count, salt and result into one
 * string; Verify splits that string and reruns PBKDF2 with the stored values, so hashes made under
 * older settings still check.
 */
using System.Security.Cryptography;

namespace PriveLio.Application.Identity;

/// <summary>
/// Password hashing: PBKDF2-SHA256 via the BCL. Format:
/// <c>pbkdf2-sha256$&lt;iterations&gt;$&lt;salt-b64&gt;$&lt;hash-b64&gt;</c> — so the iteration count can be raised later
/// (a migration ratchet) without breaking existing hashes.
/// </summary>
public sealed class PasswordHasher
{
    private readonly PasswordOptions _options;

    public PasswordHasher(PasswordOptions options) => _options = options;

    public string Hash(string password)
    {
        // Each call draws a fresh 16-byte salt, so hashing one password twice gives different
        // strings.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, _options.Iterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${_options.Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public bool Verify(string password, string stored)
    {
        string[] parts = stored.Split('$');
        // A wrong prefix, part count or non-numeric count returns false instead of throwing.
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out int iterations))
            return false;
        byte[] salt = Convert.FromBase64String(parts[2]);
        byte[] hash = Convert.FromBase64String(parts[3]);
        byte[] candidate = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, hash.Length);
        // The comparison takes the same time wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(candidate, hash);
    }
}
