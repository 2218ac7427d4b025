/*
 * Immutable positional records carrying tax profile data, POS settings and fiscal resolution
 * input; being records, two instances with equal fields compare equal.
 */
namespace PriveLio.Contracts.V1;

public sealed record TaxProfileDto(
    string Mode, string Route, string Ntn, string Strn,
    string RegisteredName, string RegisteredAddress, DateOnly? EffectiveFrom,
    bool OutageQueueAllowed, string MockBehaviour, int Version, string Explanation);

/// <summary>
/// Exposes only a HasToken flag, while the save request below carries the token itself as a
/// nullable string.
/// </summary>
public sealed record FbrPosSettingsDto(
    bool Enabled, string Connection, string Environment,
    string PosId, bool HasToken, string Ntn, string Strn,
    bool PosFee, string DefaultPctCode, int Version, string Explanation);

public sealed record SaveFbrPosSettingsRequest(
    bool Enabled, string Connection, string Environment, string PosId,
    string? Token, string? Ntn, string? Strn,
    bool PosFee, string DefaultPctCode, int? ExpectedVersion);

public sealed record ResolveFiscalRequest(string Outcome, string? InvoiceNumber, string? Note);
