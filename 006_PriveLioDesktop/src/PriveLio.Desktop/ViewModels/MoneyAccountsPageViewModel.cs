/*
 * Pairs an account kind with its display label for selection.
 */
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

public sealed record KindChoice(MoneyAccountKindDto Kind, string Label)
{
    /// <summary>
    /// Controls that render items via ToString show the label, not the record text.
    /// </summary>
    public override string ToString() => Label;
}
