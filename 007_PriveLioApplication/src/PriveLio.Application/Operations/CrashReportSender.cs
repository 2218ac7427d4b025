using System;
using System.Collections.Generic;
using System.Threading;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Operations;

/// <summary>
/// How the sender is paced.
/// </summary>
public sealed class CrashReportOptions
{
    public int BatchSize { get; set; } = 25;

    /// <summary>
    /// Batches sent back-to-back in one round, while the per-hour budget (see
    /// <see cref="CrashUploadState.SentWithinHour"/>) allows.
    /// </summary>
    public int BatchesPerRound { get; set; } = 4;

    /// <summary>
    /// How many reports may be sent within any one hour.
    /// </summary>
    public int MaxPerHour { get; set; } = 100;

    /// <summary>Backoff bounds.</summary>
    public TimeSpan FirstWait { get; set; } = TimeSpan.FromMinutes(1);
    public TimeSpan LongestWait { get; set; } = TimeSpan.FromHours(6);
}

/// <summary>
/// How the sender is standing, for the observability screen.
/// </summary>
public sealed class CrashUploadState
{
    internal object Lock { get; } = new();

    // When each sent report went out, for the per-hour budget.
    private readonly Queue<DateTime> _sent = new();

    /// <summary>When the next attempt is allowed; null when it may go now.</summary>
    public DateTime? NextAttemptAtUtc { get; private set; }

    /// <summary>Consecutive failures since a batch last got through.</summary>
    public int Failures { get; private set; }

    public DateTime? LastSentAtUtc { get; private set; }

    public string? LastError { get; private set; }

    internal int SentWithinHour(DateTime now)
    {
        lock (Lock)
        {
            while (_sent.Count > 0 && _sent.Peek() <= now.AddHours(-1))
            {
                _sent.Dequeue();
            }

            return _sent.Count;
        }
    }

    internal void Succeeded(DateTime now, int reports)
    {
        lock (Lock)
        {
            for (var i = 0; i < reports; i++)
            {
                _sent.Enqueue(now);
            }

            Failures = 0;
            NextAttemptAtUtc = null;
            LastSentAtUtc = now;
            LastError = null;
        }
    }

    internal void Failed(DateTime now, string error, CrashReportOptions options, bool refused)
    {
        lock (Lock)
        {
            Failures++;

            // A refusal waits out the longest wait; any other failure doubles from the
            // first wait, up to the longest.
            TimeSpan wait = refused
                ? options.LongestWait
                : TimeSpan.FromTicks(Math.Min(
                    options.LongestWait.Ticks,
                    options.FirstWait.Ticks * (1L << Math.Min(Failures - 1, 20))));
            NextAttemptAtUtc = now + wait;
            LastError = error;
        }
    }
}

/// <summary>
/// What one round did.
/// </summary>
public sealed record CrashUploadResult(int Sent, string State);
