using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A place you can go, and what it takes to see it.</summary>
/// <remarks>
/// Permissions (<c>AnyOf</c>, <c>AllOf</c>) decide whether an item may be opened.
/// <c>Areas</c> decides whether it appears on the menu, and that is a second question.
/// </remarks>
public sealed record NavItem(
    string            Key,
    string            Label,
    string            Icon,
    string            Section,
    Func<PageViewModel> Create,
    string?           Badge   = null,
    IReadOnlyList<string>? AnyOf = null,
    IReadOnlyList<string>? AllOf = null,
    IReadOnlyList<string>? Areas = null)
{
    /// <summary>May this person open it at all? The capability half.</summary>
    public bool VisibleTo(Func<string, bool> can)
        => (AnyOf is null || AnyOf.Any(can)) && (AllOf is null || AllOf.All(can));

    /// <summary>On the menu: visible to the capability AND relevant to this till.</summary>
    public bool InMenu(Func<string, bool> can, Func<string, bool> shows)
        => VisibleTo(can) && (Areas is null || Areas.Any(shows));
}

/// <summary>One row of the navigation.</summary>
/// <remarks>
/// Notifies for <c>IsActive</c> and carries the row's <c>Badge</c>.
/// </remarks>
public sealed partial class NavEntry(NavItem item) : ObservableObject
{
    public NavItem Item { get; } = item;

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string? _badge = item.Badge;
}

/// <summary>A named group of entries.</summary>
public sealed record NavSection(string Title, IReadOnlyList<NavEntry> Entries);
