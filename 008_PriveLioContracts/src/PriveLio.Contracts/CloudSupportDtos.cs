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

/// <summary>The Cloud's announcements for this store (<c>GET api/v1/announcements</c>).</summary>
public sealed record CloudAnnouncementsResponse(IReadOnlyList<CloudAnnouncementDto> Announcements);

/// <summary>One announcement: live from <c>StartsAt</c> until <c>EndsAt</c> (none = until withdrawn); severity info, warning or critical.</summary>
public sealed record CloudAnnouncementDto(Guid Id, string Title, string Body, string Severity, DateTime StartsAt, DateTime? EndsAt);
