namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// A route an outbound link points to: a workspace key plus its string arguments,
/// parsed from link text such as <c>/Purchase/Order?id=4</c>.
/// </summary>
public sealed record NavLink(string Key, IReadOnlyDictionary<string, string> Args)
{
    /// <summary>One rule for the link grammar: split on the first '?' — a
    /// '?' later in an argument stays inside that argument — and decode %xx escapes.</summary>
    public static NavLink Parse(string link)
    {
        var raw = (link ?? string.Empty).Trim();
        var qmark = raw.IndexOf('?', StringComparison.Ordinal);
        var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (qmark >= 0)
        {
            foreach (var pair in raw[(qmark + 1)..]
                .Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=', StringComparison.Ordinal);
                var name = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                // An empty name is no argument at all.
                if (name.Length == 0) continue;
                args[name] = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair[(eq + 1)..]);
            }
        }
        return new NavLink(qmark < 0 ? raw : raw[..qmark], args);
    }

    public string? Arg(string name) => Args.TryGetValue(name, out var value) ? value : null;
}
