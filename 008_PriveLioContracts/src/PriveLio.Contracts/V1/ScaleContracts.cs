using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Where a sale-line's measured weight / volume / count came from.
///
/// A client adapter can only ever produce one of these four tags.
/// </summary>
public static class MeasureSources
{
    /// <summary>Typed on the keypad (the default, and the common case).</summary>
    public const string Manual = "manual";
    /// <summary>Read off a weighing scale.</summary>
    public const string Scale = "scale";
    /// <summary>Decoded from a price/weight barcode label.</summary>
    public const string Label = "label";
    /// <summary>Derived from a line amount (price mode).</summary>
    public const string Amount = "amount";

    public static readonly IReadOnlyList<string> All = [Manual, Scale, Label, Amount];
}

/// <summary>How a sale line's measure was obtained.</summary>
/// <param name="Source">One of <see cref="MeasureSources"/>.</param>
/// <param name="Device">Which adapter / connection produced it (e.g. <c>com-scale</c>).</param>
/// <param name="Raw">The raw value read — only meaningful for <c>label</c>.</param>
/// <param name="Amount">The priced portion — only meaningful for <c>label</c> codes carrying one.</param>
/// <param name="Reason">An optional reason attached to the reading.</param>
public sealed record LineMeasureInput(
    string Source,
    string? Device = null,
    string? Raw = null,
    decimal? Amount = null,
    string? Reason = null);
