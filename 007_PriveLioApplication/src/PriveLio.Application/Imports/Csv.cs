namespace PriveLio.Application.Imports;

/// <summary>One row of a file, in file order, after the header row. Blank rows are dropped.</summary>
/// <param name="Row">The row number as the shop sees it in their spreadsheet (the header is row 1).</param>
/// <param name="Cells">The row's cells, left to right; may be shorter than the header.</param>
public sealed record CsvRecord(int Row, IReadOnlyList<string> Cells)
{
    /// <summary>The cell at the given column, trimmed, or null when the row is shorter or the cell is empty.</summary>
    public string? Cell(int index) => index >= 0 && index < Cells.Count ? Cells[index].Trim() is { Length: > 0 } text ? text : null : null;
}

/// <summary>
/// Reads a delimited text file (CSV, TSV or semicolon-separated CSV) into rows.
/// RFC 4180 quoting: cells may be wrapped in double quotes, and a doubled quote
/// inside the cell means one quote. Line endings may be CRLF, LF or CR.
/// </summary>
/// <remarks>One record per comma-separated line is wrong for Excel: it writes a newline inside a cell wrapped in double quotes, which the whole record has to survive.</remarks>
public static class Csv
{
    /// <summary>The delimiter the file's unquoted cells suggest: the one seen most often.</summary>
    public static char DetectDelimiter(string text)
    {
        var counts = new Dictionary<char, int> { [','] = 0, [';'] = 0, ['\t'] = 0 };
        var quoted = false;
        foreach (var c in text)
        {
            if (c == '"') quoted = !quoted;
            else if (!quoted && c is '\n' or '\r') break; // only the header decides
            else if (!quoted && counts.ContainsKey(c)) counts[c]++;
        }
        var best = counts.OrderByDescending(kv => kv.Value).First();
        return best.Value > 0 ? best.Key : ',';
    }

    /// <summary>Parses the whole text into records. The first record is the header.</summary>
    public static IReadOnlyList<CsvRecord> Parse(string text, char delimiter)
    {
        var records = new List<CsvRecord>();
        var cells = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;
        var row = 1;

        void EndCell() { cells.Add(cell.ToString()); cell.Clear(); }
        void EndRecord()
        {
            EndCell();
            if (cells.Any(g => g.Trim().Length > 0))
                records.Add(new CsvRecord(row, cells.ToArray()));
            cells.Clear();
            row++;
        }

        for (var i = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else cell.Append(c);
            }
            else if (c == '"' && cell.ToString().Trim().Length == 0)
            {
                cell.Clear();
                quoted = true;
            }
            else if (c == delimiter) EndCell();
            else if (c == '\r' || c == '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRecord();
            }
            else cell.Append(c);
        }
        if (cell.Length > 0 || cells.Count > 0) EndRecord();
        return records;
    }
}
