using System.Text;
using PriveLio.Contracts.V1;

namespace PriveLio.Contracts;

/// <summary>
/// Folds two reports of one crash into one, and writes a report out as plain text.
/// </summary>
public static class CrashMerge
{
    /// <summary>
    /// The report that stays: the count adds up and the dates stretch to cover both. Where is
    /// what a person was doing most recently; the message and stack of the later report are
    /// the ones a fix has to explain.
    /// </summary>
    public static CrashReportInput With(this CrashReportInput kept, CrashReportInput again) => kept with
    {
        Count = (int)Math.Min(int.MaxValue, (long)kept.Count + again.Count),
        FirstSeenAtUtc = kept.FirstSeenAtUtc <= again.FirstSeenAtUtc ? kept.FirstSeenAtUtc : again.FirstSeenAtUtc,
        LastSeenAtUtc = kept.LastSeenAtUtc >= again.LastSeenAtUtc ? kept.LastSeenAtUtc : again.LastSeenAtUtc,
        Where = again.Where ?? kept.Where,
        Message = again.Message,
        StackTrace = again.StackTrace.Length > 0 ? again.StackTrace : kept.StackTrace,
    };

    /// <summary>The report as plain text, for the person who reads it.</summary>
    public static string Details(string reference, string app, string version, string os, string runtime,
        string pc, string? where, string type, string message, string stackTrace,
        int count, DateTime firstUtc, DateTime lastUtc)
    {
        var b = new StringBuilder();
        b.AppendLine("PriveLio crash report (no customer details)");
        b.AppendLine($"Reference: {reference}");
        b.AppendLine($"Program: {(app == CrashCapture.StoreHost ? "PriveLio store server" : "PriveLio app")} {version}");
        b.AppendLine($"Windows: {os}");
        b.AppendLine($".NET: {runtime}");
        if (!string.IsNullOrWhiteSpace(pc)) b.AppendLine($"PC: {pc}");
        if (!string.IsNullOrWhiteSpace(where)) b.AppendLine($"Where: {where}");
        b.AppendLine($"Times: {count} (first {firstUtc:yyyy-MM-dd HH:mm} UTC, last {lastUtc:yyyy-MM-dd HH:mm} UTC)");
        b.AppendLine($"Error: {type}");
        b.AppendLine($"Message: {message}");
        b.AppendLine();
        b.AppendLine(stackTrace);
        return b.ToString().TrimEnd() + Environment.NewLine;
    }
}
