namespace PriveLio.Contracts.V1;

/// <summary>
/// The expense categories: the built-in categories plus administrator-added
/// categories — deactivated ones too (the manager shows every entry and
/// toggles state). The expense dialog shows the active ones only.
/// </summary>
/// <param name="Categories">The categories.</param>
public sealed record ExpenseCategoryListDto(IReadOnlyList<ExpenseCategoryDto> Categories);
