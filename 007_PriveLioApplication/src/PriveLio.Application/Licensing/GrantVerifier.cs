using PriveLio.Contracts.Releases;
using System.Security.Cryptography;
using System.Text.Json;

namespace PriveLio.Application.Licensing;

/// <summary>
/// Checks a licence grant against the public keys this store was built to trust, and only then
/// reads it.
/// </summary>
/// <remarks>
/// Ordering matters: identify by key id first, verify the signature over the exact payload bytes
/// second, compare the store, branch and device last. Verification runs over the RAW payload bytes
/// the server signed, never a re-serialisation: any JSON round trip or canonicalisation rule would
/// silently disagree, and the store only needs to read its own grant.
/// </remarks>
public static class GrantVerifier
{
    /// <summary>Strict wire reading: unknown top-level fields are tolerated so the issuer can add
    /// claims without breaking older clients; known fields must have the expected type.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip,
    };

    /// <summary>Verifies and decodes a grant; throws <see cref="GrantRejectedException"/> with a
    /// stable code when it cannot be trusted.</summary>
    public static GrantPayload Verify(
        SignedGrant grant,
        IEnumerable<EntitlementKey> trusted,
        Guid tenantId,
        Guid branchId,
        Guid deviceId)
    {
        var key = trusted.FirstOrDefault(k => k.KeyId == grant.KeyId && k.Algorithm == "ES256")
            ?? throw new GrantRejectedException(
                "licence.unknown_key",
                $"The licence was signed with key '{grant.KeyId}', which this store does not trust.");

        byte[] payloadBytes, signatureBytes;
        try
        {
            payloadBytes = FromBase64Url(grant.Payload);
            signatureBytes = FromBase64Url(grant.Signature);
        }
        catch (FormatException)
        {
            throw new GrantRejectedException("licence.malformed", "The licence is not in the expected format.");
        }

        using (var ecdsa = ECDsa.Create())
        {
            try
            {
                ecdsa.ImportFromPem(key.PublicKeyPem);
            }
            catch (ArgumentException)
            {
                throw new GrantRejectedException("licence.bad_key", $"Key '{key.KeyId}' is not a valid public key.");
            }

            // Rfc3279DerSequence = the DER SEQUENCE { r, s } exactly as the server emits it.
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new GrantRejectedException(
                    "licence.bad_signature",
                    "The licence signature does not match. It was changed or not issued by PriveLio Cloud.");
            }
        }

        GrantPayload? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<GrantPayload>(payloadBytes, Json);
            _ = parsed ?? throw new JsonException("empty");
        }
        catch (JsonException)
        {
            throw new GrantRejectedException("licence.malformed", "The licence payload could not be read.");
        }

        if (parsed.StoreTenantId != tenantId
            || parsed.StoreBranchId != branchId
            || parsed.DeviceId != deviceId)
        {
            throw new GrantRejectedException(
                "licence.wrong_store", "This licence was issued for another store or PC.");
        }

        var normalised = parsed with
        {
            Features = parsed.Features ?? [],
            IssuedAtUtc = DateTime.SpecifyKind(parsed.IssuedAtUtc, DateTimeKind.Utc),
            ValidFromUtc = DateTime.SpecifyKind(parsed.ValidFromUtc, DateTimeKind.Utc),
            ExpiresAtUtc = DateTime.SpecifyKind(parsed.ExpiresAtUtc, DateTimeKind.Utc),
            PaidUntilUtc = parsed.PaidUntilUtc is { } paid ? DateTime.SpecifyKind(paid, DateTimeKind.Utc) : null,
            CloudUntilUtc = parsed.CloudUntilUtc is { } cloud ? DateTime.SpecifyKind(cloud, DateTimeKind.Utc) : null,
            CloudGraceDays = Math.Max(0, parsed.CloudGraceDays),
            CareUntilUtc = parsed.CareUntilUtc is { } care ? DateTime.SpecifyKind(care, DateTimeKind.Utc) : null,
            BackupUntilUtc = parsed.BackupUntilUtc is { } backup ? DateTime.SpecifyKind(backup, DateTimeKind.Utc) : null,
            BackupGraceDays = Math.Max(0, parsed.BackupGraceDays),
            InstalmentDueUtc = parsed.InstalmentDueUtc is { } due ? DateTime.SpecifyKind(due, DateTimeKind.Utc) : null,
        };
        return normalised;
    }


    /// <summary>
    /// Base64url decoding of a grant's payload or signature.
    /// </summary>
    public static byte[] FromBase64Url(string value)
        => PriveLio.Contracts.Releases.Base64Url.Decode(value);
}
