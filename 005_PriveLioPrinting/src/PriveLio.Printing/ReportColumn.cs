namespace PriveLio.Printing;

/// <summary>
/// The kind of value a report table column holds: text, or one of the
/// numeric kinds.
/// </summary>
public enum ColumnKind
{
    Text,

    Number,

    Integer,

    Money,

    Percent,

    Qty,

    Count,

    Date,

    Quantity = Qty,
}

/// <summary>
/// One column of a report table: its header, the kind of value it holds and
/// its relative width.
/// </summary>
public sealed record ReportColumn(string Header, ColumnKind Kind = ColumnKind.Text, float Width = 1f)
{
    /// <summary>
    /// True for any column that holds one of the numeric kinds.
    /// </summary>
    public bool IsNumber => Kind is ColumnKind.Number or ColumnKind.Integer or ColumnKind.Money or ColumnKind.Percent or ColumnKind.Qty or ColumnKind.Count;
}
