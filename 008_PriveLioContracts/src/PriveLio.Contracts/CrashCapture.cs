using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PriveLio.Contracts.V1;

namespace PriveLio.Contracts;

/// <summary>
/// Turns a crash into the bounded report that may leave the shop computer. Shared by the two
/// programs that capture and send: the owner's desktop product and the customer's
/// store server.
/// </summary>
public static partial class CrashCapture
{
    public const string Desktop = "desktop";
    public const string StoreHost = "storehost";

    /// <summary>How many frames take part in the fingerprint.</summary>
    public const int FingerprintFrames = 3;

    public static string Os => RuntimeInformation.OSDescription.Trim();
    public static string Runtime => RuntimeInformation.FrameworkDescription.Trim();

    public static string VersionOf(Assembly assembly)
        => assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "0.0.0";

    public static CrashReportInput Describe(Exception exception, string app, string version, string? where, DateTime nowUtc)
        => Describe(exception, app, version, where, nowUtc, Os, Runtime, [Environment.MachineName]);

    /// <summary>
    /// Dates and the running computer's own names are given in, not read from the clock
    /// and the machine, so the report can be checked byte for byte.
    /// </summary>
    public static CrashReportInput Describe(Exception exception, string app, string version, string? where, DateTime nowUtc,
        string os, string runtime, IReadOnlyList<string> known)
    {
        var error = Unwrap(exception);
        var type = CrashRedactor.Clean(error.GetType().FullName ?? error.GetType().Name, CrashRedactor.MaxType);
        var frames = TopFrames(error.StackTrace);

        // The same crash across releases: the type and the frames without the version.
        var problem = ProblemKey(app, type, frames);

        // The version is part of the fingerprint, so a new release of the same product is a
        // new fingerprint. Two problems under one reference would be worse than two references.
        var fingerprint = Fingerprint(app, type, frames, version);

        return new CrashReportInput(
            fingerprint, problem, app,
            CrashRedactor.Short(version, 40) ?? "0.0.0",
            CrashRedactor.Short(os, CrashRedactor.MaxShort) ?? "unknown",
            CrashRedactor.Short(runtime, 60) ?? "unknown",
            CrashRedactor.Short(where, CrashRedactor.MaxWhere),
            type,
            CrashRedactor.Clean(MessageOf(error), CrashRedactor.MaxMessage, known),
            CrashRedactor.Clean(TraceOf(error), CrashRedactor.MaxTrace, known),
            1, nowUtc, nowUtc);
    }

    public static string Fingerprint(string app, string type, IReadOnlyList<string> frames, string version)
        => Hash($"{app}|{type}|{string.Join(";", frames)}|{version}");

    /// <summary>The same frames under different releases; see <see cref="Fingerprint"/>.</summary>
    public static string ProblemKey(string app, string type, IReadOnlyList<string> frames)
        => Hash($"{app}|{type}|{string.Join(";", frames)}");

    /// <summary>What a person says when they call about a crash: eight characters, nothing to break.</summary>
    public static string Reference(string fingerprint)
        => fingerprint.Length >= 8 ? $"{fingerprint[..4]}-{fingerprint[4..8]}".ToUpperInvariant() : fingerprint.ToUpperInvariant();

    /// <summary>
    /// The first frames that are this product's own code — a frame inside a library says
    /// nothing about where the crash happened — falling back on the whole trace only when
    /// nothing of ours appears in it.
    /// </summary>
    public static IReadOnlyList<string> TopFrames(string? stackTrace)
    {
        var all = (stackTrace ?? string.Empty).Split('\n')
            .Select(l => FrameLine().Match(l))
            .Where(m => m.Success)
            .Select(m => GeneratedKey().Replace(m.Groups["method"].Value.Trim(), "$1"))
            .ToList();
        var ours = all.Where(m => m.StartsWith("PriveLio.", StringComparison.Ordinal)).ToList();
        return (ours.Count > 0 ? ours : all).Take(FingerprintFrames).ToList();
    }

    /// <summary>
    /// A message is only kept when this product, .NET or Windows wrote it. Anything else may be
    /// quoted from the shop, or name somebody's supplier, so only the name of the assembly
    /// that threw it travels.
    /// </summary>
    public static bool OwnMessage(Exception e)
    {
        var assembly = e.GetType().Assembly.GetName().Name ?? string.Empty;
        return assembly.StartsWith("PriveLio.", StringComparison.Ordinal) ||
            assembly.StartsWith("System", StringComparison.Ordinal) ||
            assembly.StartsWith("Microsoft.", StringComparison.Ordinal) ||
            assembly is "mscorlib" or "netstandard" or "WindowsBase" or "PresentationCore" or "PresentationFramework";
    }

    static string MessageOf(Exception e)
        => OwnMessage(e) ? e.Message : "(The message from " + e.GetType().Assembly.GetName().Name + " is not kept.)";

    /// <summary>The wrapper of a failed <c>await Task.Run</c> tells you nothing; what is inside it does.</summary>
    static Exception Unwrap(Exception e)
    {
        for (var i = 0; i < 5; i++)
        {
            if (e is AggregateException g && g.InnerExceptions is { Count: 1 } single) e = single[0];
            else if (e is TargetInvocationException t && t.InnerException is { } deep) e = deep;
            else if (e is TypeInitializationException t2 && t2.InnerException is { } deep2) e = deep2;
            else break;
        }
        return e;
    }

    static string TraceOf(Exception e)
    {
        var text = new StringBuilder();
        var depth = 0;
        for (Exception? x = e, next = null; x is not null && depth < 5; x = next, depth++)
        {
            if (text.Length > 0) text.Append("---> ");
            text.Append(x.GetType().FullName).Append(": ").AppendLine(MessageOf(x));
            if (!string.IsNullOrEmpty(x.StackTrace)) text.AppendLine(x.StackTrace.TrimEnd());
            if (x is AggregateException g && g.InnerExceptions is { Count: > 0 } all) next = all[0];
            else next = x.InnerException;
        }
        return text.ToString();
    }

    static string Hash(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 32);

    [GeneratedRegex(@"^\s*at (?<method>[^(\r\n]+)\(", RegexOptions.None, 1000)]
    private static partial Regex FrameLine();

    /// <summary>
    /// Compilers number what they write for lambdas, local functions and async methods
    /// (<c>b__12_0</c>). Only the kind is kept, so the fingerprint does not hang on the number.
    /// </summary>
    [GeneratedRegex(@"((?:b|d|c|g)__)\d+(?:_\d+)?", RegexOptions.None, 1000)]
    private static partial Regex GeneratedKey();
}
