using System;
using System.Collections.Generic;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One product in the catalogue as the screen needs it: the stock on hand
/// across every place (or the base figure when no such total is given) and,
/// when the two differ, what is on the shop floor alone, plus reorder and
/// status flags.
/// </summary>
public sealed record CatalogRow(ProductSummaryDto P)
{
    public Guid Id => P.Id;
    public IReadOnlyList<UnitDto> Units => P.Units;
    public decimal OnHand => P.OnHandAllPlaces ?? P.OnHandBase;
    public bool IsService => P.Kind == ProductKindDto.NonStock;
    public string StockText => IsService ? "Not stocked" : $"{Fmt.Qty(OnHand)} {P.BaseUnitCode}";

    public string? ShopFloorText =>
        !IsService && P.OnHandAllPlaces is { } all && all != P.OnHandBase
            ? $"shop floor {Fmt.Qty(P.OnHandBase)}"
            : null;

    public bool IsLow => !IsService && P.ReorderLevel is > 0 && OnHand <= P.ReorderLevel.Value;
    public string? ReorderText => P.ReorderLevel is not { } level
        ? null
        : $"Reorder at {Fmt.Qty(level)}"
          + (P.ReorderQuantity is { } qty ? $", order {Fmt.Qty(qty)}" : "");

    public bool IsDiscontinued => P.Status == "discontinued";
    public bool NeedsReview => P.NeedsReview;
}
