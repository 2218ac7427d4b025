using System.Globalization;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One alert or announcement from the server, shaped for display.
/// </summary>
public sealed record NotificationRow(NotificationDto Item)
{
    public string Id => Item.Id;
    public string Icon => Item.Icon;
    public string Tone => Item.Tone;

    public string Title => BidiText.Safe(Item.Title);
    public string? Text => Item.Text is { Length: > 0 } t ? BidiText.Safe(t) : null;
    public bool Unread => Item.Unread;
    public bool IsAnnouncement => Item.Kind == "announcement";
    public string? Link => Item.Link;

    /// <summary>Second line of each row — an announcement's credit and date, an alert's own fixed pointer.</summary>
    public string Meta => IsAnnouncement
        ? "From the PriveLio team" + (Item.AtUtc is { } at
            ? " · " + at.ToLocalTime().ToString("d MMM", CultureInfo.InvariantCulture)
            : string.Empty)
        : Item.Link is not null ? "Open the page that deals with it" : string.Empty;
}
