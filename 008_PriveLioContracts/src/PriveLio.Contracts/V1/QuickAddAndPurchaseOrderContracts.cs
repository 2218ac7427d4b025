using System.Runtime.CompilerServices;

namespace PriveLio.Contracts.V1;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>T-3: quick-add-stock equivalent. Increment stock by <paramref name="Qty"/> using <paramref name="UnitCost"/> (defaults to the product's current cost when unset).</summary>
public sealed record QuickAddStockDto(
    decimal Qty,
    decimal? UnitCost)
{
    /// <summary>Most per-increment: a receipt is physical stock.</summary>
    public const decimal MostQty = 1_000_000m;
}

/// <summary>T-3: quick-add-pack equivalent — define a pack of <paramref name="Pieces"/> for this product and reprice the base unit's sell price from it when <paramref name="PiecePrice"/> is given. Creates a NEW SellUnit; never mutates the base unit's conversion rate.</summary>
public sealed record QuickAddPackDto(
    string Code,
    string Name,
    decimal Pieces,
    decimal? PiecePrice = null)
{
    /// <summary>Mirrors the Sell UnitCode column's 8-char cap.</summary>
    public const int CodeMax = 8;
    /// <summary>Mirrors the Sell UnitName column's 40-char cap (C12).</summary>
    public const int NameMax = 40;
    /// <summary>N7: a sanity cap — no real retail pack is a million pieces.</summary>
    public const int MostPieces = 10_000;
    /// <summary>Well-known pack codes a UI can offer as a dropdown: code → conventional piece count.</summary>
    public static IReadOnlyList<(string Code, string Name, int Pieces)> Common { get; } =
    [
        ("CTN", "Carton", 24),
        ("DZN", "Dozen", 12),
        ("BOX", "Box", 12),
        ("PKT", "Packet", 10),
        ("BAG", "Bag", 10),
        ("TRAY", "Tray", 30),
    ];
}

/// <summary>T-3: quick-add-barcode equivalent — attach <paramref name="Barcode"/> (read by the caller, e.g. a scanner) to a product's unit. Keyed by productId, not name.</summary>
public sealed record QuickAddBarcodeRequest(
    Guid CommandId,
    string Barcode,
    Guid ProductId,
    Guid UnitId, // causally required — barcodes live on SALES units only (N16)
    Guid? ApprovalId = null,
    int? ExpectedVersion = null);

/// <summary>One PO line. <paramref name="UnitCost"/> is PER BASE UNIT (a carton line passes the pack price ÷ pieces — the RPC converts, so the supplier's invoice figure carries no rounding error). <paramref name="ProductId"/> is the catalogue identity; <paramref name="UnitId"/> MUST be that product's orderable unit — the caller passes the SaleUnit (never the base unit) so the pack id is priced/rendered without a second lookup (N17).</summary>
public sealed record PurchaseOrderLineInput(
    Guid ProductId,
    Guid UnitId,
    decimal Qty,
    decimal UnitCost);

/// <summary><c>purchase_order_create</c> — DRAFT PO header + lines. The cutoff rule applies (LANDING, not order). A PO is a commitment; it posts NO financial movement (V1). <paramref name="SupplierId"/> gained the missing contract property — the stored proc always required it; this only makes the record carry it.</summary>
public sealed record CreatePurchaseOrderRequest(
    Guid CommandId,
    Guid SupplierId,
    IReadOnlyList<PurchaseOrderLineInput> Lines,
    DateOnly? ExpectedDate,
    string? Notes);

/// <summary><c>purchase_order_close</c> — operator ends the PO lifecycle (short-shipped / dropped). Outstanding qty STAYS (the ledger already counted only actual receipts).</summary>
public sealed record ClosePurchaseOrderRequest(
    string? Reason);
