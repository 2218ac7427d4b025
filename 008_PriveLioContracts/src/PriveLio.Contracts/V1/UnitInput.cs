using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Input model for creating/updating a unit of measurement.
/// </summary>
/// <param name="Id">Unit id</param>
/// <param name="Code">Unit code (e.g., "BAG", "PCS")</param>
/// <param name="Name">Unit display name</param>
/// <param name="Factor">Conversion factor to base unit</param>
/// <param name="IsBase">Whether this is the base unit</param>
/// <param name="IsSellable">Whether this unit can be sold</param>
/// <param name="IsPurchasable">Whether this unit can be purchased</param>
/// <param name="RetailPrice">Optional retail price override</param>
/// <param name="WholesalePrice">Optional wholesale price override</param>
/// <param name="Barcodes">List of barcodes for this unit</param>
public sealed record UnitInput(
    Guid? Id,
    string Code,
    string Name,
    decimal Factor,
    bool IsBase,
    bool IsSellable,
    bool IsPurchasable,
    decimal? RetailPrice,
    decimal? WholesalePrice,
    IReadOnlyList<string> Barcodes
);
