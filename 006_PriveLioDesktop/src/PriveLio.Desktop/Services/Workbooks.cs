using System.Globalization;
using System.IO;
using MiniExcelLibs;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>Excel workbooks the import dialog is given: the first sheet, read as CSV text.</summary>
public static class Workbooks
{
    /// <summary>An xlsx (a zip) or an Office compound file (an old .xls, or a workbook with a password).</summary>
    public static bool IsWorkbook(byte[] bytes) =>
        bytes.AsSpan().StartsWith("PK\x03\x04"u8) || bytes.AsSpan().StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 });

    /// <summary>The first sheet as CSV, with how many sheets there are and the first one's name;
    /// <see cref="InvalidDataException"/> when the workbook cannot be read.</summary>
    public static (string Csv, int Sheets, string Sheet) Read(byte[] bytes)
    {
        try
        {
            var sheets = MiniExcel.GetSheetNames(new MemoryStream(bytes));
            var csv = new System.Text.StringBuilder();
            foreach (IDictionary<string, object?> row in MiniExcel.Query(new MemoryStream(bytes), sheetName: sheets[0], excelType: ExcelType.XLSX))
                csv.Append(string.Join(',', row.Values.Select(v => ReportCsv.Field(Cell(v))))).Append("\r\n");
            return (csv.ToString(), sheets.Count, sheets[0]);
        }
        catch (Exception e) when (e is not InvalidDataException and not OutOfMemoryException)
        {
            throw new InvalidDataException(e.Message, e);
        }
    }

    private static string Cell(object? value) => value switch
    {
        null => string.Empty,
        DateTime day => day.TimeOfDay == TimeSpan.Zero ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : day.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };
}

/// <summary>A report as an Excel workbook: the rows of its CSV on one sheet, numbers as numbers.</summary>
public static class ReportXlsx
{
    public static byte[] Write(ReportDocument doc)
    {
        var lines = new List<List<object>>();
        foreach (var table in doc.Tables)
        {
            if (lines.Count > 0) lines.Add([]);
            if (doc.Tables.Count > 1 && table.Heading is { } heading) lines.Add([heading]);
            lines.Add(table.Columns.Select(c => (object)c.Header).ToList());
            foreach (var row in table.Rows)
                lines.Add(table.Columns.Select((c, i) => Cell(ReportFormat.Raw(i < row.Count ? row[i] : null, c.Kind), c.Kind)).ToList());
            if (table.Totals is { } totals)
                lines.Add(table.Columns.Select((c, i) => Cell(ReportFormat.Raw(i < totals.Count ? totals[i] : null, c.Kind), c.Kind)).ToList());
        }
        var width = lines.Max(l => (int?)l.Count) ?? 0;
        var rows = lines.Select(l => Enumerable.Range(0, width).ToDictionary(i => "C" + i, i => i >= l.Count ? null : l[i])).ToList();
        using var stream = new MemoryStream();
        MiniExcel.SaveAs(stream, rows, printHeader: false);
        return stream.ToArray();
    }

    /// <summary>A cell of a number column as a number; a text column's stays text, leading zeros and all.</summary>
    private static object Cell(string raw, ColumnKind kind) =>
        kind != ColumnKind.Text && decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? (object)n : raw;
}
