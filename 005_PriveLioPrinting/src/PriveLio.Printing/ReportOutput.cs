/*
 * Turns a ReportDocument into either a CSV string or PDF content. ReportFormat shapes each cell by
 * its ColumnKind: Display is for the page and can use the document's DocumentWords, while Raw is
 * for CSV. ReportCsv and ReportPdf.Content both walk each table's header, rows and optional totals
 * row. A row shorter than the column list is padded with empty cells, and values past the last
 * column are dropped. Render hands the document and store to Pdf.Report, and IsWide flags any
 * table with more than seven columns.
 */
using PriveLio.Contracts.V1;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PriveLio.Printing;

/// A number in a document tile or summary bar, displayed with the store's words.
public sealed record ReportFact(string Label, string Value);

/// Shapes a cell value for a report by its column kind: money, quantities,
/// percentages, plain numbers, dates and times.
public static class ReportFormat
{
    /// <summary>
    /// Invariant culture keeps separators fixed whatever the server culture, so 1234.5m under
    /// "#,##0.##" is always "1,234.5". Percent values are printed as given and never scaled, so
    /// 12.5m becomes "12.5%".
    /// </summary>
    static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Shapes a value with the default formats.</summary>
    public static string Display(object? value, ColumnKind kind) => value switch
    {
        null                            => "",
        decimal d when kind == ColumnKind.Money    => Fmt.Money(d),
        decimal d when kind == ColumnKind.Qty      => Fmt.Qty(d),
        decimal d when kind == ColumnKind.Percent  => d.ToString("0.##", Invariant) + "%",
        decimal d                                  => d.ToString("#,##0.##", Invariant),
        int i                           => i.ToString("#,##0", Invariant),
        DateOnly date                   => date.ToString("dd-MM-yyyy", Invariant),
        DateTime stamped                => Fmt.LocalTime(stamped),
        var other                       => other.ToString() ?? "",
    };

    /// Shapes a value in the document's language, falling back to the default formats.
    public static string Display(object? value, ColumnKind kind, DocumentWords? words) => words is null || words.Format.IsDefault
        ? Display(value, kind)
        : value switch
        {
            null                          => "",
            decimal d when kind == ColumnKind.Money   => words.Money(d),
            decimal d when kind == ColumnKind.Qty     => words.Qty(d),
            decimal d when kind == ColumnKind.Percent => d.ToString("0.##", Invariant) + "%",
            decimal d                       => words.Format.Number(d),
            int i                           => words.Format.Number(i),
            DateOnly date                   => words.Date(date),
            DateTime stamped                => words.LocalTime(stamped),
            var other                       => other.ToString() ?? "",
        };

    /// The plain value for CSV downloads, without grouping or symbols.
    public static string Raw(object? value, ColumnKind kind) => value switch
    {
        null                            => "",
        decimal d when kind == ColumnKind.Money    => d.ToString("0.00", Invariant),
        decimal d                       => d.ToString("0.###", Invariant),
        int i                           => i.ToString(Invariant),
        DateOnly date                   => date.ToString("yyyy-MM-dd", Invariant),
        DateTime stamped                => Fmt.LocalTime(stamped),
        var other                       => other.ToString() ?? "",
    };
}

/// A report as a spreadsheet: the same headers and shaping as the PDF, comma-separated,
/// CRLF-terminated so Excel opens it as-is.
public static class ReportCsv
{
    /// <summary>
    /// Returns an empty string when the document has no tables.
    /// </summary>
    public static string Write(ReportDocument doc)
    {
        var sb = new System.Text.StringBuilder();
        var first = true;
        foreach (var table in doc.Tables)
        {
            // Every Line already ends in CRLF, so this extra CRLF leaves one blank line between
            // consecutive tables.
            if (!first) sb.Append("\r\n");
            // A heading is written only when there are several tables, to tell them apart; a lone
            // table's heading is left out.
            if (doc.Tables.Count > 1 && table.Heading is { } heading) Line(sb, new[] { heading });
            Line(sb, table.Columns.Select(c => c.Header));

            // Uses Raw, so money 1234.5m is written as "1234.50" with no grouping or symbol.
            foreach (var row in table.Rows)
                Line(sb, table.Columns.Select((c, i) =>
                    ReportFormat.Raw(i < row.Count ? row[i] : null, c.Kind)));

            if (table.Totals is { } totals)
                Line(sb, table.Columns.Select((c, i) =>
                    ReportFormat.Raw(i < totals.Count ? totals[i] : null, c.Kind)));

            first = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Leaves an empty string as it is. Numbers such as "-5" or "+1.25" parse as numbers and stay
    /// unchanged, while "=SUM(A1)" becomes "'=SUM(A1)".
    /// </summary>
    public static string Field(string value)
    {
        // Excel reads a field starting with a sign or @ as a formula: unless the
        // field is a plain number it gets an apostrophe in front (CSV injection).
        if (value.Length > 0 && value[0] is '+' or '-' or '=' or '@' && !decimal.TryParse(value,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out _))
            value = "'" + value;
        // Quoting runs after the apostrophe step. A field holding a comma, quote, CR or LF is
        // wrapped in quotes with inner quotes doubled, so a"b,c becomes "a""b,c".
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Each field goes through Field before joining, so escaping applies to headings, headers and
    /// values alike.
    /// </summary>
    static void Line(System.Text.StringBuilder sb, IEnumerable<string> fields) =>
        sb.Append(string.Join(',', fields.Select(Field))).Append("\r\n");
}

public static class ReportPdf
{
    // Report palette: a dark-blue title, a blue rule over totals, and light
    // grey-blue header bands.
    const string Navy900 = "#0E2A47";
    /// <summary>
    /// Used only for the rule under the bold totals row.
    /// </summary>
    const string Brand600 = "#1F4C78";
    const string Ink500 = "#667085", Ink200 = "#E3E7EE", Ink50 = "#F7F8FB";

    public static byte[] Render(ReportDocument doc, StoreInfoDto store) => Pdf.Report(doc, store);

    /// <summary>All of a document's content, in its column.</summary>
    internal static void Content(ColumnDescriptor col, ReportDocument doc)
    {
        // Falls back to English words when the document carries none. The text direction decides
        // which side numeric cells align to.
        var w = doc.Words ?? DocumentWords.English;
        var rtl = w.IsRightToLeft;
        col.Spacing(12);

            col.Item().Column(c =>
            {
                c.Item().Text(w.Print(doc.Title)).FontFamily(Pdf.Heading(w)).FontSize(17).SemiBold().FontColor(Navy900);
                if (!string.IsNullOrWhiteSpace(doc.Subtitle))
                    c.Item().Text(w.Print(doc.Subtitle)).FontColor(Ink500);
            });

            // The facts band is skipped entirely when there are no facts.
            if (doc.Facts.Count > 0)
                col.Item().Table(t =>
                {
                    // Column count is the smaller of 4 and the fact count. Six facts give four
                    // columns, and the remaining two cells wrap onto a second row; two facts give
                    // two half-width columns.
                    t.ColumnsDefinition(d => { for (var i = 0; i < Math.Min(4, doc.Facts.Count); i++) d.RelativeColumn(); });
                    foreach (var fact in doc.Facts)
                        t.Cell().Padding(3).Background(Ink50).Border(1).BorderColor(Ink200).Padding(6).Column(c =>
                        {
                            // Labels are upper-cased with invariant rules before w.Print, so the
                            // casing does not depend on the server culture.
                            c.Item().Text(w.Print(fact.Label.ToUpperInvariant())).FontSize(7).SemiBold().FontColor(Ink500);
                            c.Item().Text(w.Print(fact.Value)).FontFamily(Pdf.Heading(w)).FontSize(11).SemiBold().FontColor(Navy900);
                        });
                });

            foreach (var table in doc.Tables)
                col.Item().Column(c =>
                {
                    if (table.Heading is { } heading)
                        c.Item().PaddingBottom(4).Text(w.Print(heading)).FontFamily(Pdf.Heading(w)).FontSize(11.5f).SemiBold().FontColor(Navy900);

                    // A table with no rows shows the NothingInPeriod message instead of a
                    // header-only table. The return leaves only this table's lambda, so later
                    // tables still render.
                    if (table.Rows.Count == 0)
                    {
                        c.Item().Text(w.Print(w[DocumentText.NothingInPeriod])).FontColor(Ink500);
                        return;
                    }

                    c.Item().Table(t =>
                    {
                        // Each column's Width is a relative share, so widths 2 and 1 split the row
                        // two-thirds and one-third.
                        t.ColumnsDefinition(d => { foreach (var column in table.Columns) d.RelativeColumn(column.Width); });

                        // A QuestPDF table header repeats on each page when the table breaks
                        // across pages.
                        t.Header(h =>
                        {
                            foreach (var column in table.Columns)
                            {
                                // Numeric columns pass through Pdf.End so their headers line up
                                // with the values below, taking right-to-left layout into account.
                                IContainer cell = h.Cell().Background(Ink50).BorderBottom(1).BorderColor(Ink200).PaddingVertical(5).PaddingHorizontal(5);
                                (column.IsNumber ? Pdf.End(cell, rtl) : cell).Text(w.Print(column.Header.ToUpperInvariant())).FontSize(7).SemiBold().FontColor(Ink500);
                            }
                        });

                        // Passes doc.Words rather than w, so a document without words gets the
                        // default formats from Display.
                        foreach (var row in table.Rows)
                            Row(t, table.Columns, row, bold: false, doc.Words);

                        if (table.Totals is { } totals)
                            Row(t, table.Columns, totals, bold: true, doc.Words);
                    });
                });

            if (!string.IsNullOrWhiteSpace(doc.Footer))
                col.Item().Border(1).BorderColor(Ink200).Background(Ink50).Padding(8).Column(c =>
                {
                    // CRLF is normalised first so a footer split on '\n' leaves no stray '\r'. An
                    // empty line is drawn as a space so the blank line keeps its height.
                    foreach (var line in doc.Footer.Replace("\r\n", "\n").Split('\n'))
                        c.Item().Text(line.Length == 0 ? " " : w.Print(line)).FontColor(Navy900);
                });

            // The note is drawn last, small and grey, only when it is not blank.
            if (!string.IsNullOrWhiteSpace(doc.Note))
                col.Item().Text(w.Print(doc.Note)).FontSize(8).FontColor(Ink500);
    }

    /// <summary>
    /// Draws one cell per column in the order the columns are defined. The totals row uses
    /// bold=true to get a brand-blue rule and dark semi-bold text.
    /// </summary>
    static void Row(TableDescriptor t, IReadOnlyList<ReportColumn> columns, IReadOnlyList<object?> row, bool bold, DocumentWords? words)
    {
        var w = words ?? DocumentWords.English;
        for (var i = 0; i < columns.Count; i++)
        {
            IContainer cell = t.Cell().BorderBottom(1).BorderColor(bold ? Brand600 : Ink200).PaddingVertical(4).PaddingHorizontal(5);
            // A missing trailing value is passed as null, which Display turns into an empty cell.
            var text = ReportFormat.Display(i < row.Count ? row[i] : null, columns[i].Kind, words);
            // w.Print is applied to the already-shaped text, the same as for headings and labels.
            var span = (columns[i].IsNumber ? Pdf.End(cell, w.IsRightToLeft) : cell).Text(w.Print(text));
            if (bold) span.SemiBold().FontColor(Navy900);
        }
    }

    /// Whether any table has more than seven columns.
    public static bool IsWide(ReportDocument doc) => doc.Tables.Any(t => t.Columns.Count > 7);
}
