using System.Text.Json;

namespace PriveLio.Application.Licensing;

public sealed class UpdateState
{
    // `Sync` guards the plain fields below.
    internal readonly object Sync = new();
    internal long DownloadedBytes;

    internal DateTime? CheckedAtUtc { get; set; }
    internal string State { get; set; } = "idle";
    internal string? Message { get; set; }
    internal VerifiedUpdate? Offer { get; set; }
    internal string CheckedWith { get; set; } = string.Empty;
    internal string? ReadyPath { get; set; }

    // The download that is actually moving bytes.
    internal Task? Download { get; set; }

    public Task CurrentDownload => Download ?? Task.CompletedTask;

    // Serialises checks and downloads, one at a time.
    internal readonly SemaphoreSlim Gate = new(1, 1);

    // Why the last install did not run. Not persisted: it is about this session.
    internal string? Waiting { get; set; }

    // `(File, Size, ModifiedUtc, Clockwork)` of the last till file looked at.
    internal (string File, long Size, DateTime ModifiedUtc, bool Clockwork)? TillFileCheck { get; set; }
}
