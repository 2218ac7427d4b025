using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// A report laid out for printing: a title, a few one-line facts, tables of
/// rows with an optional totals line under each, an optional note and a
/// plain footer.
/// </summary>
public sealed record ReportDocument(
    string Title,
    string? Subtitle,
    IReadOnlyList<ReportFact> Facts,
    IReadOnlyList<ReportTable> Tables,
    string? Note = null,
    string? Footer = null,
    DocumentWords? Words = null);
