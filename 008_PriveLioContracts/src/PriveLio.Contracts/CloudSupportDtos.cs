using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>Ошибка из необработанного исключения приложения.</summary>
public sealed record CloudCrashReport(
    string ProblemKey,
    string Fingerprint,
    string App,
    string AppVersion,
    string Os,
    string Runtime,
    string Where,
    string ExceptionType,
    string Message,
    string StackTrace,
    int Occurrences,
    DateTime FirstSeenAt,
    DateTime LastSeenAt,
    string PcId,
    string PcRole);

public sealed record CloudCrashReportsRequest(
    IReadOnlyList<CloudCrashReport> Reports);

public sealed record CloudCrashReportsResponse(int Received);
