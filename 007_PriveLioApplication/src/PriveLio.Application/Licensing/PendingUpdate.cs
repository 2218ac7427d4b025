namespace PriveLio.Application.Licensing;

/// <summary>
/// An upgrade in progress.
/// </summary>
/// <param name="From">Version applied before.</param>
/// <param name="To">Version being applied.</param>
/// <param name="StartedAtUtc">When the upgrade began (UTC).</param>
/// <param name="Backup">Database backup taken just before, or null if none could be taken.</param>
/// <param name="Automatic">
/// True when this upgrade started on its own, without anyone pressing Update.
/// </param>
public sealed record PendingUpdate(string From, string To, DateTime StartedAtUtc, string? Backup,
    bool Automatic = false);
