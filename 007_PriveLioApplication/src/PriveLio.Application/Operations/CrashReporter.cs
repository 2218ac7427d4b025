using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Operations;

/// <summary>
/// One host's crash reports, on their way to the cloud.
/// </summary>
/// <remarks>
/// Recording never happens on the path that failed: <see cref="CrashRecorder.Record"/> returns and
/// the caller keeps going.
/// </remarks>
public sealed class CrashRecorderOptions
{
    /// <summary>
    /// Where the synchronous-edge handler parks one report until next start. The shell
    /// points this at its own data directory; an exception that ends a process on the
    /// way down has no other record of it.
    /// </summary>
    public string? PendingFile { get; set; }

    public string AppVersion { get; set; } = CrashCapture.VersionOf(typeof(CrashRecorderOptions).Assembly);
}

/// <summary>
/// Collects crashes in the process that has them.
/// </summary>
/// <remarks>
/// Bounded twice over: in memory (<see cref="MaxQueued"/>) and on disk
/// (<see cref="MaxPendingFile"/>). A crash loop - the failure this exists to surface - is a
/// process that starts, faults on its first reading, and starts again, so an unbounded
/// file would fill the store's disk with the very report of that loop.
/// </remarks>
public sealed class CrashRecorder
{
    /// <summary>A reading can fault hundreds of times a second.</summary>
    public const int MaxQueued = 200;

    public const int MaxPendingFile = 50;

    private static readonly JsonSerializerOptions Json = new(ApiJson.Options) { WriteIndented = false };

    private static readonly object FileLock = new();

    private readonly ConcurrentQueue<CrashReportInput> _queue = new();
    private readonly CrashRecorderOptions _options;
    private readonly IClock _clock;
    private int _queued;

    public CrashRecorder(CrashRecorderOptions options, IClock clock)
    {
        _options = options;
        _clock = clock;
    }

    public bool HasWork
        => !_queue.IsEmpty || (_options.PendingFile is { } f && File.Exists(f));

    /// <summary>Whether this exception is a bug, rather than the system working.</summary>
    public static bool IsBug(Exception e) => e is not (
        DomainException
        or OperationCanceledException
        or CloudUnreachableException
        or HttpRequestException
        or TimeoutException);

    /// <summary>
    /// Records from a catch block that has a call stack and nothing to do about it. Never
    /// throws into the caller's - the recorder is strictly below the failure it reports on.
    /// </summary>
    public void Record(Exception exception, string where)
    {
        try
        {
            if (IsBug(exception))
            {
                Enqueue(CrashCapture.Describe(exception, "storehost", _options.AppVersion, where, _clock.UtcNow));
            }
        }
        catch (Exception)
        {
        }
    }

    public void Enqueue(CrashReportInput report)
    {
        if (Interlocked.Increment(ref _queued) > MaxQueued)
        {
            // Dropped, and dropping is fine: the first MaxQueued of a deluge are the signal.
            Interlocked.Decrement(ref _queued);
            return;
        }

        _queue.Enqueue(report);
    }

    /// <summary>
    /// Everything held, one round's worth.
    /// </summary>
    /// <remarks>
    /// Reports with the same fingerprint are merged into one.
    /// </remarks>
    public IReadOnlyList<CrashReportInput> Drain()
    {
        var collected = new List<CrashReportInput>();
        while (_queue.TryDequeue(out var report))
        {
            Interlocked.Decrement(ref _queued);
            collected.Add(report);
        }

        return Merge(collected);
    }

    /// <summary>
    /// Synchronous by design: the exception this is called with is the UI thread's last.
    /// </summary>
    public void RecordFatal(Exception exception, string where)
    {
        try
        {
            if (_options.PendingFile is not { } file || !IsBug(exception))
            {
                return;
            }

            var report = CrashCapture.Describe(exception, "storehost", _options.AppVersion, where, _clock.UtcNow);

            lock (FileLock)
            {
                var held = ReadFile(file).ToList();
                var index = held.FindIndex(r => r.Fingerprint == report.Fingerprint);
                if (index >= 0)
                {
                    held[index] = CrashMerge.With(held[index], report);
                }
                else if (held.Count < MaxPendingFile)
                {
                    held.Add(report);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                File.WriteAllText(file, JsonSerializer.Serialize(held, Json));
            }
        }
        catch (Exception)
        {
            // There is nothing left to do: the process is ending.
        }
    }

    public IReadOnlyList<CrashReportInput> TakePendingFile()
    {
        if (_options.PendingFile is not { } file)
        {
            return [];
        }

        lock (FileLock)
        {
            var held = ReadFile(file);
            try
            {
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Taken and NOT deleted would be re-sent every start, forever, with no
                // sign of why - the file is the bug, left in the place that reports bugs.
                return [];
            }

            return held;
        }
    }

    public static IReadOnlyList<CrashReportInput> Merge(IEnumerable<CrashReportInput> reports)
        => reports
            .GroupBy(r => r.Fingerprint)
            .Select(g => g.Aggregate(CrashMerge.With))
            .ToList();

    private static IReadOnlyList<CrashReportInput> ReadFile(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize<List<CrashReportInput>>(File.ReadAllText(file), Json) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            return [];
        }
    }
}
