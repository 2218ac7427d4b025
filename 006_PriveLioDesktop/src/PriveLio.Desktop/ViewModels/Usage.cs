using System.Diagnostics;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One line of what the plan allows this PC and how much of it is in use.</summary>
/// <param name="Limit">The allowance; null means unlimited here.</param>
/// <param name="Note">Words instead of a count; when set the caption is this.</param>
/// <param name="More">Appended to the caption after a full stop.</param>
public sealed record UsageRow(string Label, string Icon, int Used, int? Limit, string? Note = null, string? Unit = null, string? More = null)
{
    /// <summary>"3 of 10".</summary>
    public string Value => Limit is { } limit ? $"{Used} of {limit}{Unit}" : $"{Used}{Unit}";

    /// <summary>What the cap means, or its state ("7 more allowed", "At the plan's limit: ...", "No limit").</summary>
    public string Caption => Note ?? (Limit is { } limit
        ? (Used >= limit
            ? "At the plan's limit: adding more is refused"
            : $"{limit - Used} more allowed")
        : "No limit") + (More is null ? string.Empty : ". " + More);

    /// <summary>True at a cap (warning tint).</summary>
    public bool AtLimit => Limit is { } limit && Used >= limit;
}

/// <summary>Opens an http(s) link in the owner's browser. True when it worked; launcher failures (no handler
/// registered, blocked) return false.</summary>
public static class Browser
{
    public static bool Open(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
