namespace PriveLio.Contracts.V1;

/// <summary>The shop's own identity.</summary>
/// <param name="Version">
/// Bumps on every save. A save quotes the version it was read at; a lost race is refused rather
/// than overwritten — so two screens open at once cannot quietly trample each other.
/// </param>
public sealed record BusinessProfileDto(
    string? BusinessName,
    string? ShopName,
    string? LegalName,
    string? Phone,
    string? Email,
    string? Address,
    string? City,
    string? Ntn,
    int     Version);

public sealed record SaveBusinessProfileRequest(
    string? ShopName,
    string? LegalName,
    string? Phone,
    string? Email,
    string? Address,
    string? City,
    string? Ntn,
    int     ExpectedVersion);
