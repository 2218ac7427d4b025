namespace PriveLio.Printing;

/// <summary>
/// A table in a report.
///
/// <para><paramref name="Rows"/> and <paramref name="Totals"/> hold
/// <c>IReadOnlyList&lt;object&gt;</c> rather than a single type, so a row
/// can hold text and numbers side by side.</para>
/// </summary>
public sealed record ReportTable(
    string Heading,
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<IReadOnlyList<object>> Rows,
    IReadOnlyList<object>? Totals = null);
