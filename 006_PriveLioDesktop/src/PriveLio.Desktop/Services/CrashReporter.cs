using System.IO;
using System.Text.Json;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Services;

/// <summary>Keeps crash reports in a file on this machine until they can be sent. A capture never throws: a reporter that failed while reporting would only add a second failure to the first.
///
/// A failure whose fingerprint is already waiting is merged into that report's count rather than given a line of its own (`CrashMerge`), so a till that fails the same way twenty times hands over one report with a count of twenty.</summary>
public sealed class CrashReporter
{
    public static CrashReporter? Current { get; set; }

    private readonly string _file;
    private readonly string _version;
    private readonly object _fileLock = new();

    // Only one send runs at a time; a second call while one is running sends nothing.
    private readonly SemaphoreSlim _sending = new(1, 1);

    // Supplies the where for a capture that names none.
    public Func<string?> Where { get; set; } = () => null;

    /// <summary>How far back captures shown on a screen are counted when deciding whether they are repeating.</summary>
    public static readonly TimeSpan StormWindow = TimeSpan.FromMinutes(1);

    // When each capture shown on a screen arrived, within the storm window.
    private readonly List<DateTime> _recent = [];

    private static readonly JsonSerializerOptions Json = ApiJson.Create();

    // A file that has reached this stops adding new reports and keeps what it has.
    public const int MaxPending = 50;

    // This many captures shown on a screen within the storm window count as repeating.
    public const int StormCount = 4;

    public CrashReporter(string folder, string version)
    {
        _file = Path.Combine(folder, "crash", "pending.json");
        _version = version;
    }

    public string PendingFile => _file;

    /// <summary>The only place a report is taken. A report whose fingerprint is already in the file is merged into it; otherwise it is added while the file holds fewer than `MaxPending`. `fromScreen` marks one the cashier is being shown; `StormCount` of those within `StormWindow` mark the ticket as repeating. The whole file is read, changed and written in one pass under the lock. Any failure returns null.</summary>
    public CrashTicket? Capture(Exception exception, string? where = null, bool fromScreen = false, DateTime? nowUtc = null)
    {
        try
        {
            var now = nowUtc ?? DateTime.UtcNow;
            if (where is null)
            {
                try
                {
                    where = Where();
                }
                catch (Exception)
                {
                    // A where that cannot be told leaves the report without one.
                }
            }
            var report = CrashCapture.Describe(exception, "desktop", _version, where, now);

            lock (_fileLock)
            {
                var pending = Load();
                var at = pending.FindIndex(r => r.Fingerprint == report.Fingerprint);
                if (at >= 0)
                {
                    pending[at] = CrashMerge.With(pending[at], report);
                }
                else if (pending.Count < MaxPending)
                {
                    pending.Add(report);
                }
                Save(pending);
            }

            var repeating = false;
            if (fromScreen)
            {
                lock (_recent)
                {
                    _recent.RemoveAll(t => t < now - StormWindow);
                    _recent.Add(now);
                    repeating = _recent.Count >= StormCount;
                }
            }
            return new CrashTicket(report, repeating);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public IReadOnlyList<CrashReportInput> Pending()
    {
        lock (_fileLock)
        {
            return Load();
        }
    }

    /// <summary>Sends in batches, in order, and stops at the first failure. Returns how many reports went out.</summary>
    public async Task<int> SendPendingAsync(Func<SubmitCrashReportsRequest, Task> send)
    {
        if (!await _sending.WaitAsync(0))
        {
            return 0;
        }
        try
        {
        var pending = Pending();
        var sent = new List<CrashReportInput>();
        foreach (var batch in pending.Chunk(CrashReportLimits.PerRequest))
        {
            try
            {
                await send(new SubmitCrashReportsRequest(batch));
            }
            catch (Exception caught) when (caught is ApiException or StoreUnreachableException or IOException or JsonException or InvalidOperationException)
            {
                break;
            }
            sent.AddRange(batch);
        }

        if (sent.Count > 0)
        {
            lock (_fileLock)
            {
                // Subtracted by how many went out, not by who — a new occurrence at the same fingerprint while the send was running stays.
                var remaining = new List<CrashReportInput>();
                foreach (var report in Load())
                {
                    var done = sent.Where(s => s.Fingerprint == report.Fingerprint).Sum(s => s.Count);
                    if (report.Count > done)
                    {
                        remaining.Add(report with { Count = report.Count - done });
                    }
                }
                Save(remaining);
            }
        }
        return sent.Count;
        }
        finally
        {
            _sending.Release();
        }
    }

    private List<CrashReportInput> Load()
    {
        try
        {
            if (!File.Exists(_file))
            {
                return [];
            }
            return JsonSerializer.Deserialize<List<CrashReportInput>>(File.ReadAllText(_file), Json) ?? [];
        }
        catch (Exception caught) when (caught is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            return [];
        }
    }

    private void Save(List<CrashReportInput> pending)
    {
        try
        {
            if (pending.Count == 0)
            {
                File.Delete(_file);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var temp = _file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(pending, Json));
            File.Move(temp, _file, overwrite: true);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be written is left as it was rather than failing the capture.
        }
    }
}

/// <summary>What a capture hands back: the report taken, and whether captures shown on a screen are repeating.</summary>
public sealed record CrashTicket(CrashReportInput Report, bool Repeating)
{
    /// <summary>The name the report is filed under, read off the report's fingerprint.</summary>
    public string Reference => CrashCapture.Reference(Report.Fingerprint);
}
