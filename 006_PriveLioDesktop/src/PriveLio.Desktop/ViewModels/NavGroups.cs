namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The nav rail's group taxonomy. Each <see cref="NavItem.Section"/> names the
/// rail group its item renders under.
/// </summary>
public static class NavGroups
{
    public const string Overview = "Overview";
    public const string Sales = "Sales";
    public const string Stock = "Stock";
    public const string Purchasing = "Purchasing";
    public const string Money = "Money";
    public const string Administration = "Administration";
    public const string Account = "Account";

    /// <summary>The taxonomy's display order.</summary>
    public static readonly IReadOnlyList<string> Order =
    [
        Overview, Sales, Stock, Purchasing, Money, Administration, Account,
    ];

    /// <summary>Pure grouping function: given the visible items, return an ordered list of
    /// (Section, Items) tuples following <see cref="Order"/>. Sections not in the order follow
    /// in the order they first appear. Empty groups are dropped, and within a group the input
    /// order is preserved.</summary>
    public static IReadOnlyList<(string Section, IReadOnlyList<NavItem> Items)> Group(
        IEnumerable<NavItem> items)
    {
        var groups = items.GroupBy(i => i.Section).ToList();
        return groups
            .OrderBy(g => Order.IndexOf(g.Key) is var idx && idx >= 0 ? idx : Order.Count + groups.IndexOf(g))
            .Select(g => (g.Key, (IReadOnlyList<NavItem>)g.ToList()))
            .ToList();
    }

    private static int IndexOf<T>(this IReadOnlyList<T> list, T item)
    {
        for (var i = 0; i < list.Count; i++)
            if (EqualityComparer<T>.Default.Equals(list[i], item)) return i;
        return -1;
    }
}
