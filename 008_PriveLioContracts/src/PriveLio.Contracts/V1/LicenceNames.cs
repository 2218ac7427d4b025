namespace PriveLio.Contracts.V1;

/// <summary>Display names for plans.</summary>
public static class LicenceNames
{
    /// <summary>
    /// The plan's display name with the word "plan" appended. Names that mention
    /// "Desktop" or "Cloud", or already end in "plan" (e.g. "Mart plan"), are
    /// returned unchanged so the title never reads "Mart plan plan".
    /// </summary>
    public static string PlanTitle(string name)
    {
        return name.Contains("Desktop", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("Cloud", System.StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(" plan", System.StringComparison.OrdinalIgnoreCase)
                ? name
                : name + " plan";
    }
}
