namespace PriveLio.Contracts.V1;

/// <summary>
/// Adds an administrator-owned expense category. The administrator names the
/// category and sets its initial activity.
/// </summary>
/// <param name="Name">The category's display name — required, at most 60 characters.</param>
/// <param name="IsActive">Initial activity; a new category is usable immediately.</param>
public sealed record AddExpenseCategoryRequest(
    string Name,
    bool IsActive = true);
