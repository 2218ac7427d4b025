namespace PriveLio.Desktop.Services;

/// <summary>
/// Receiving policy for the desktop's crash-report endpoint: the most reports
/// accepted in one request.
/// </summary>
public static class CrashReportLimits
{
    public const int PerRequest = 20;
}
