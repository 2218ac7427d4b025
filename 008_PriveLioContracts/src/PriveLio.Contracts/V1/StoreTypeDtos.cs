/*
 * Describes a store preset with its categories, areas and optional choices, plus the request that
 * saves a chosen preset code against an expected version.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Choices defaults to null, so producers may omit it entirely.
/// </summary>
public sealed record StorePresetDto(
    string Code,
    string Name,
    string Summary,
    bool NewItemsSoldLoose,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Areas,
    bool ShowAllFeatures,
    int Version,
    IReadOnlyList<string> AllAreas,
    IReadOnlyList<StorePresetChoiceDto>? Choices = null
);

public sealed record StorePresetChoiceDto(
    string Code,
    string Name,
    string Summary
);

public sealed record SaveStorePresetRequest(
    string Code,
    bool ShowAllFeatures,
    int ExpectedVersion
);
