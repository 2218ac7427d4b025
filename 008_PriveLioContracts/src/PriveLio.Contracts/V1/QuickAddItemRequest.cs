using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Creates ONE item from the two workflow owners' real facts — barcode (or
/// service/piece), name (Urdu optional), selling price, base unit,
/// quick category. Deliberately not the full catalog DTO: no cost, tax rate, reorder
/// level, expiry policy, rate cards, or variants — those stay created-empty for the
/// later admin edit (queue A4.2 move statement's framing decision). CommandId is the
/// offline idempotency key; Pack makes a case pack count literally (POS-only literal
/// step); Stock is the small visible Add stock branch.
/// </summary>
public sealed record QuickAddItemRequest(
	Guid CommandId,
	string Barcode,
	string Name,
	string? UrduName,
	decimal Price,
	string Unit,
	string? Category,
	Guid? ApprovalId = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	QuickAddPackDto? Pack = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	QuickAddStockDto? Stock = null)
{
	public const string Piece = "piece";

	public const string Kilogram = "kg";

	public const string Packed = "pack";

	public const string Service = "service";

	public const int NameMax = 120;

	public const int CategoryMax = 60;

	public const int BarcodeMax = 48;

	public static IReadOnlyList<string> Units { get; } =
		new[] { Piece, Kilogram, Packed, Service };
}
