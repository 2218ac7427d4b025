namespace PriveLio.Contracts.Releases;

/// <summary>A payload signed by one of the maker's keys: both base64url, as the Cloud sends them.</summary>
public sealed record SignedGrant(string KeyId, string Payload, string Signature);

/// <summary>A public key a grant or manifest may be verified with (PEM).</summary>
public sealed record EntitlementKey(string KeyId, string Algorithm, string PublicKeyPem);

/// <summary>A signed release: what it is, what it may be installed over, and its files.</summary>
public sealed record UpdateManifest(string Product, string Version, string MinimumFromVersion, DateTime ReleasedAtUtc, IReadOnlyList<UpdateFile> Files);

public sealed record UpdateFile(string Name, long Size, string Sha256);

/// <summary>A grant or manifest that cannot be trusted; <see cref="Code"/> says why.</summary>
public sealed class GrantRejectedException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public static class Base64Url
{
    /// <summary>Throws <see cref="FormatException"/> on text that is not base64url.</summary>
    public static byte[] Decode(string value) => System.Buffers.Text.Base64Url.DecodeFromChars(value);
}
