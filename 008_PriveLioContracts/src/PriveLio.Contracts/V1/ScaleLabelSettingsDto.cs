/*
 * Defines scale label layouts, a versioned list of them, and a save request carrying layouts with
 * an expected version.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Callers that omit the last three arguments get unit "kg", no value check digit, and Active true.
/// </summary>
public sealed record ScaleLabelLayoutDto(string Name, string Prefix, int ItemCodeLength, int ValueLength, string Kind, int ValueDecimals, string WeightUnit = "kg", bool ValueCheckDigit = false, bool Active = true);

public sealed record ScaleLabelSettingsDto(IReadOnlyList<ScaleLabelLayoutDto> Layouts, int Version);

public sealed record SaveScaleLabelSettingsRequest(IReadOnlyList<ScaleLabelLayoutDto> Layouts, int ExpectedVersion);
