using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

// --------------------------------------------------------------------------------------------
// Configuration sections.
//
// Every section read carries its Version; a save takes the full section value with ExpectedVersion.
// --------------------------------------------------------------------------------------------

public sealed record SaveBarcodeRulesRequest(
    string SkuPrefix, int SkuDigits, string OwnBarcode, string? OwnBarcodePrefix,
    string Duplicates, long? NextNumber, int ExpectedVersion);

public sealed record ItemDefaultsDto(
    decimal TaxRate,
    decimal? ReorderLevel,                 // the threshold of the default packed stock (null → no threshold)
    decimal? ReorderLevelLoose,            // … and of the default loose stock (null → unset)
    int Version,
    decimal? ReorderQuantity = null,       // the suggested quantity of the default packed stock (null → no suggestion)
    decimal? ReorderQuantityLoose = null)  // … and of the default loose stock (null → unset)
{
    public static ItemDefaultsDto Default { get; } = new(0m, null, null, 0);

    /// <summary>The reorder threshold for one line — none for a non-stock (service) line, and the
    /// loose default for a weighed/loose stock line, otherwise the packed default.</summary>
    public decimal? ReorderFor(bool nonStock, bool soldLoose) =>
        nonStock ? null : (soldLoose ? ReorderLevelLoose : ReorderLevel);

    /// <summary>The suggested purchase quantity for one line — none for a non-stock (service) line, and the
    /// loose default for a weighed/loose stock line, otherwise the packed default.</summary>
    public decimal? ReorderQuantityFor(bool nonStock, bool soldLoose) =>
        nonStock ? null : (soldLoose ? ReorderQuantityLoose : ReorderQuantity);

    /// <summary>The sanity ceiling a reorder threshold or suggested quantity is capped at — a value above
    /// this is a mis-key, not a real purchase need.</summary>
    public const decimal ReorderMax = 1_000_000m;
}

/// <summary>The company-level fallbacks consulted when an item's own tax rate / reorder threshold /
/// suggested quantity is unset.</summary>
public sealed record SaveItemDefaultsRequest(
    decimal TaxRate,
    decimal? ReorderLevel, decimal? ReorderLevelLoose, int ExpectedVersion,
    decimal? ReorderQuantity = null, decimal? ReorderQuantityLoose = null);

// --------------------------------------------------------------------------------------------
// Expiry settings.
//
// Two decisions sit here:
//   1. How a product sale behaves when a line is expired — allow, warn, approval-gated, or blocked.
//   2. How many days ahead of expiry a tracked batch earns the "near expiry" marker. Default 30.
// --------------------------------------------------------------------------------------------

/// <summary>The company's expiry settings: how a sale of an expired line is handled, and the
/// near-expiry window in days (default 30).</summary>
public sealed record ExpirySettingsDto(
    string ExpiredSale,   // allow | warn | approval | block
    int Version,
    int NearExpiryDays = 30) // the near-expiry window in days
{
    public static ExpirySettingsDto Default { get; } = new(Allow, 0);

    /// <summary>The choices for an expired-line sale. Kept here beside the default so the host
    /// validates one list.</summary>
    public static IReadOnlyList<string> Choices { get; } =
        [Allow, Warn, Approval, Block];

    public const string Allow = "allow";
    public const string Warn = "warn";
    public const string Approval = "approval";
    public const string Block = "block";
}

public sealed record SaveExpirySettingsRequest(string ExpiredSale, int ExpectedVersion);
