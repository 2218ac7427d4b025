using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PriveLio.Contracts.Releases;

/// <summary>
/// <b>ReleaseVersion</b> &mdash; A release number of the program.
/// <para>
/// A release number, compared the way the program users would expect: newest last, pre-releases before
/// the release they precede. Text it cannot place is not accepted as one.
/// </para>
/// </summary>
public sealed partial record ReleaseVersion(int Major, int Minor, int Patch, int Revision, string? PreRelease)
    : IComparable<ReleaseVersion>
{
    [GeneratedRegex(@"^(\d{1,9})\.(\d{1,9})(?:\.(\d{1,9}))?(?:\.(\d{1,9}))?(?:-([0-9A-Za-z]+(?:\.[0-9A-Za-z]+)*))?(?:\+[0-9A-Za-z.-]*)?$")]
    private static partial Regex Pattern();

    /// <summary>
    /// TryParse &mdash; Reads a release number from text; returns false when the text is not one.
    /// </summary>
    public static bool TryParse(string text, out ReleaseVersion? version)
    {
        static int N(Group g) => g.Success
            ? int.Parse(g.Value, CultureInfo.InvariantCulture)
            : 0;

        version = null;
        Match match = Pattern().Match(text?.Trim() ?? string.Empty);
        if (!match.Success)
        {
            return false;
        }

        version = new ReleaseVersion(
            N(match.Groups[1]),
            N(match.Groups[2]),
            N(match.Groups[3]),
            N(match.Groups[4]),
            match.Groups[5].Success ? match.Groups[5].Value : null);
        return true;
    }

    /// <summary>
    /// Parse &mdash; Reads a release number from text, and throws when the text cannot be placed.
    /// </summary>
    public static ReleaseVersion Parse(string text) => TryParse(text, out ReleaseVersion? version)
        ? version!
        : throw new FormatException($"'{text}' is not a release number such as 1.2.0 or 1.2.0-beta.1.");

    /// <summary>
    /// From &mdash; Makes a <see cref="Version"/> into a release number.
    /// </summary>
    public static ReleaseVersion From(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0), null);

    /// <summary>
    /// IsPreRelease &mdash; Returns a boolean value showing whether it is being tested before its release.
    /// </summary>
    public bool IsPreRelease => this.PreRelease is not null;

    /// <summary>
    /// CompareTo &mdash; Positions this version among the others, later versions after earlier ones.
    /// </summary>
    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) { return 1; }
        foreach (var (mine, theirs) in new (int x, int y)[]
            { (this.Major, other.Major), (this.Minor, other.Minor), (this.Patch, other.Patch), (this.Revision, other.Revision) })
        {
            if (mine != theirs) { return mine.CompareTo(theirs); }
        }

        // A release without a PreRelease comes after its pre-releases: 1.0.0-beta.1 before 1.0.0.
        if (this.PreRelease is null || other.PreRelease is null)
        {
            return (this.PreRelease is null ? 1 : 0) - (other.PreRelease is null ? 1 : 0);
        }

        string[] a = this.PreRelease.Split('.');
        string[] b = other.PreRelease.Split('.');
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var aNumeric = int.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out var x);
            var bNumeric = int.TryParse(b[i], NumberStyles.None, CultureInfo.InvariantCulture, out var y);
            int c = aNumeric && bNumeric ? x.CompareTo(y)
                : aNumeric ? -1
                : bNumeric ? 1
                : string.CompareOrdinal(a[i], b[i]) switch { < 0 => -1, > 0 => 1, _ => 0 };
            if (c != 0) { return Math.Sign(c); }
        }

        return a.Length.CompareTo(b.Length);
    }

    /// <summary>
    /// operator &lt; &mdash; Holds when the first version comes before the second.
    /// </summary>
    public static bool operator <(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) < 0;
    /// <summary>operator &gt; &mdash; Holds when the first version comes after the second.</summary>
    public static bool operator >(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) > 0;
    /// <summary>operator &lt;= &mdash; Holds when the first version comes before the second or equals it.</summary>
    public static bool operator <=(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) <= 0;
    /// <summary>operator &gt;= &mdash; Holds when the first version comes after the second or equals it.</summary>
    public static bool operator >=(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// ToString &mdash; Turns the object into displayable or storable text.
    /// </summary>
    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}{(Revision > 0 ? $".{Revision}" : string.Empty)}"
        + $"{(PreRelease is null ? string.Empty : "-" + PreRelease)}";
}

/// <summary>
/// <b>UpdateVerifier</b> &mdash; Checks a signed update manifest, and the files it lists, before an
/// update is installed.
/// </summary>
public static class UpdateVerifier
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Verify &mdash; Checks the signature and that the release is newer than the installed one and may be installed over it; throws otherwise.
    /// </summary>
    public static UpdateManifest Verify(SignedGrant signed,
        IEnumerable<EntitlementKey> trusted, Version current) =>
        Verify(signed, trusted, ReleaseVersion.From(current));

    /// <summary>
    /// Verify &mdash; Checks the signature and that the release is newer than the installed one and may be installed over it; throws otherwise.
    /// </summary>
    public static UpdateManifest Verify(SignedGrant signed,
        IEnumerable<EntitlementKey> trusted, ReleaseVersion current)
    {
        UpdateManifest manifest = VerifySignature(signed, trusted);

        if (!ReleaseVersion.TryParse(manifest.Version, out var released) ||
            !ReleaseVersion.TryParse(manifest.MinimumFromVersion, out var minimumFrom))
        {
            throw new GrantRejectedException("update.malformed",
                "The manifest's version numbers cannot be read.");
        }

        if (released <= current)
        {
            throw new GrantRejectedException("update.not_newer",
                $"Version {released} is not newer than the installed {current}: never installed (no downgrade).");
        }

        if (current < minimumFrom)
        {
            throw new GrantRejectedException("update.too_old",
                $"Version {released} needs {minimumFrom} or later installed first.");
        }

        return manifest;
    }

    /// <summary>
    /// VerifyExactly &mdash; Checks the signature and that the manifest is for exactly the expected release; throws otherwise.
    /// </summary>
    /// <remarks>
    /// For the bootstrapper, which knows which release it is walking to and must not agree to install another.
    /// </remarks>
    public static UpdateManifest VerifyExactly(SignedGrant signed,
        IEnumerable<EntitlementKey> trusted, ReleaseVersion expected)
    {
        UpdateManifest manifest = VerifySignature(signed, trusted);
        if (!ReleaseVersion.TryParse(manifest.Version, out var released) ||
            released.CompareTo(expected) != 0)
        {
            throw new GrantRejectedException("update.wrong_version",
                $"The signed release is {manifest.Version}, not {expected}.");
        }

        return manifest;
    }

    private static UpdateManifest VerifySignature(SignedGrant signed,
        IEnumerable<EntitlementKey> trusted)
    {
        EntitlementKey key = trusted.FirstOrDefault(k => k.KeyId == signed.KeyId && k.Algorithm == "ES256")
            ?? throw new GrantRejectedException("update.unknown_key",
                $"The update was signed with key '{signed.KeyId}', which this installation does not trust.");

        byte[] payload, signature;
        try
        {
            payload = Base64Url.Decode(signed.Payload);
            signature = Base64Url.Decode(signed.Signature);
        }
        catch (FormatException)
        {
            throw new GrantRejectedException("update.malformed",
                "The update manifest is not in the expected format.");
        }

        using (var ecdsa = System.Security.Cryptography.ECDsa.Create())
        {
            try { ecdsa.ImportFromPem(key.PublicKeyPem); }
            catch (ArgumentException)
            {
                throw new GrantRejectedException("update.bad_key", $"Key '{key.KeyId}' is not a valid public key.");
            }

            if (!ecdsa.VerifyData(payload, signature,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new GrantRejectedException("update.bad_signature",
                    "The update manifest's signature does not match. It was changed or not issued by PriveLio.");
            }
        }

        UpdateManifest body;
        try
        {
            body = JsonSerializer.Deserialize<UpdateManifest>(payload, Json)
                ?? throw new JsonException("empty");
        }
        catch (JsonException)
        {
            throw new GrantRejectedException("update.malformed", "The update manifest could not be read.");
        }

        if (body.Product != "PriveLio" || body.Files is not { Count: > 0 })
        {
            throw new GrantRejectedException("update.wrong_product", "This manifest is not a PriveLio release.");
        }

        if (body.Files.Any(f => string.IsNullOrWhiteSpace(f.Name) || f.Size <= 0
                || f.Sha256?.Length != 64 || !f.Sha256.All(char.IsAsciiHexDigit)))
        {
            throw new GrantRejectedException("update.malformed",
                "The update manifest lists a file without a size or SHA-256.");
        }

        return body with { ReleasedAtUtc = DateTime.SpecifyKind(body.ReleasedAtUtc, DateTimeKind.Utc) };
    }

    /// <summary>
    /// The check the downloader runs, separately, for each file it has brought in.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> FileMatchesAsync(
        string path, UpdateFile expected, CancellationToken ct)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != expected.Size)
        {
            return false;
        }

        await using FileStream stream = info.OpenRead();
        var hash = Convert.ToHexString(
            await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct));
        return string.Equals(hash, expected.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
