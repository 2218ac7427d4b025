using System.ComponentModel.DataAnnotations;

namespace PriveLio.Contracts.V1;

/// <summary>
/// An expense category as the Expense Category manager reads and the expense
/// dialog consumes. Administrator-added categories carry no code, so the
/// built-in facets are carried explicitly.
/// </summary>
/// <remarks>
/// An inactive category accepts no NEW posting but stays intact for the
/// expenses already issued against it, never hard-deleted.
/// </remarks>
/// <param name="Code">Stable code of a built-in category; null for an administrator-added one.</param>
/// <param name="Name">Editable display label, at most <see cref="NameMax"/> characters.</param>
/// <param name="AccountCode">General Ledger account this category posts to.</param>
/// <param name="IsBuiltIn">True for the categories shipped with the platform; false for administrator-added ones.</param>
/// <param name="IsActive">False once deactivated — the category stays in the manager and on historical postings, absent from new-expense pickers.</param>
/// <param name="Version">Optimistic-concurrency stamp; stale updates fail.</param>
public sealed record ExpenseCategoryDto(
    string Code,
    string Name,
    string AccountCode,
    bool IsBuiltIn = true,
    bool IsActive = true,
    int Version = 0)
{
    /// <summary>The longest display name a category may carry.</summary>
    public const int NameMax = 60;
}

/// <summary>Rename, deactivate or reactivate an expense category.</summary>
public sealed record UpdateExpenseCategoryRequest(string Name, bool IsActive, int ExpectedVersion);
