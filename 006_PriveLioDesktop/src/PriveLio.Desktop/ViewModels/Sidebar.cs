namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The nav column's expanded-vs-rail decision. On the till the column collapses to icons
/// unless the cashier explicitly expanded it back; anywhere else the user's own compact
/// choice decides, falling back to the narrow-window default when none was made.
/// </summary>
public static class Sidebar
{
    public static bool IsCompact(bool onTill, bool narrow, bool? userCompact, bool tillExpanded) =>
        onTill ? !tillExpanded : userCompact ?? narrow;
}
