using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Owner policy for the counter quick-add creation path (POS inline add + barcode-miss,
/// queue A4.2 / doctrine §52 amendment / §101). Server-supplied at every relevant
/// screen with a fail-closed default: the missing or unverified value behaves as "off".
/// Island-scoped — no keys.
/// </summary>
public sealed record QuickAddSettingsDto(string Mode, int Version)
{
	/// <summary>off | managers | cashiers. Unknown values read as off (missing side).</summary>
	public const string Off = "off";

	public const string Managers = "managers";

	public const string Cashiers = "cashiers";

	public static IReadOnlyList<string> Choices { get; } =
		new[] { Off, Managers, Cashiers };

	public static QuickAddSettingsDto Default { get; } = new(Off, 0);

	/// <summary>Client convenience only — never trusted as authorization.</summary>
	[JsonIgnore]
	public bool IsOn => Mode is Managers or Cashiers;
}
