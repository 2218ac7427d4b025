namespace PriveLio.Printing;

/// <summary>One row of a receipt: its kind, the text at its start and at its end, a detail line under it, and its weight.</summary>
public sealed record ReceiptRow(RowKind Kind, string Left, string Right, string Detail, Emphasis Emphasis);
