namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One shortcut and what pressing it does.
/// </summary>
/// <param name="Keys">The key, as the shop writes it (“Ctrl+P”).</param>
/// <param name="Action">What it does, in plain words.</param>
public sealed record Shortcut(string Keys, string Action);

/// <summary>
/// A set of shortcuts under one heading.
/// </summary>
/// <param name="Title">The heading.</param>
/// <param name="Items">What the shortcuts do.</param>
public sealed record ShortcutGroup(
    string Title,
    IReadOnlyList<Shortcut> Items);

/// <summary>
/// Every keyboard shortcut the app has.
/// </summary>
/// <remarks>
/// This is the list the keyboard shortcuts dialog shows.
/// </remarks>
public static class KeyboardShortcuts
{
    /// <summary>Every shortcut, grouped the way the shop meets them.</summary>
    public static IReadOnlyList<ShortcutGroup> All { get; } =
    [
        new("Point of sale (the till)",
        [
            new("F2", "Go to the scan and search box"),
            new("Enter", "In the search box: add the scanned or highlighted item"),
            new("Up / Down", "In the search box: move through the items found"),
            new("Esc", "In the search box: clear it"),
            new("+ / -", "With the search box empty: one more or one less of the selected line"),
            new("Delete", "With the search box empty, or on the bill: remove the selected line"),
            new("F3", "Capture the steady weight on the scale for the selected loose item"),
            new("Shift+F3", "Weigh again: take the same weight once more (a second pack)"),
            new("F4", "Choose the customer"),
            new("F6", "Sell the selected loose item by amount (Rs 100 worth)"),
            new("F7", "Order for later: keep the items for the customer to collect"),
            new("F8", "Hold the bill (on the store PC; asks for a name or note where the shop needs one)"),
            new("Shift+F8", "Hold the bill with a name or note (Aslam bhai, blue shirt)"),
            new("F9", "Take payment"),
            new("Ctrl+P", "Reprint the last receipt"),
            new("Ctrl+M", "Note a missed sale (an item asked for that the shop does not have)"),
        ]),
        new("Take payment",
        [
            new("Enter", "Complete the sale when everything is paid"),
            new("Esc", "Back to the bill"),
        ]),
        new("Everywhere",
        [
            new("F1", "These keyboard shortcuts"),
            new("Alt+Left", "Back to the previous page"),
            new("Esc", "Close the open window (dialog)"),
            new("Enter", "In a search box on Catalog, Sales and Returns: search"),
        ]),
    ];
}

/// <summary>
/// Every keyboard shortcut the app has, as a reference page.
/// </summary>
public sealed class KeyboardShortcutsDialogViewModel : DialogViewModel
{
    /// <inheritdoc/>
    public override string Title => "Keyboard shortcuts";

    /// <inheritdoc/>
    public override double Width => 640;

    /// <summary>The shortcuts, grouped by where they are pressed.</summary>
    public IReadOnlyList<ShortcutGroup> Groups => KeyboardShortcuts.All;
}
