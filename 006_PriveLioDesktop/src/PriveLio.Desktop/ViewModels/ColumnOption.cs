/*
 * An immutable pair of a column's position and its display text.
 */
namespace PriveLio.Desktop.ViewModels;

public sealed record ColumnOption(int Index, string Label);
