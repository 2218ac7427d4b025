/*
 * Holds update settings, each with a default where it has one, plus a response record carrying an
 * optional update offer.
 */
using System.Reflection;

namespace PriveLio.Application.Licensing;

public sealed class UpdateOptions
{
    public const string DefaultCloud = "https://pos-cloud.example/";

    /// <summary>Cloud base address.</summary>
    public string? CloudUrl { get; set; }

    public bool Enabled { get; set; } = true;

    public string Channel { get; set; } = "stable";

    public double CheckIntervalHours { get; set; } = 12;

    /// <summary>Folder for staged installers.</summary>
    public string Folder { get; set; } = string.Empty;

    public int QuietMinutes { get; set; } = 15;

    public double AutomaticEveryMinutes { get; set; } = 5;

    public string? CurrentVersion { get; set; }

    /// <summary>
    /// Reads the assembly's informational version and keeps only the text before the first '+', so
    /// 1.4.2+abc gives 1.4.2; if the attribute is missing, it yields 0.0.0.
    /// </summary>
    public static string BuildVersion =>
        typeof(UpdateOptions).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public string MinimumClient { get; set; } = "0.1.0";
}

public sealed record UpdateCheckResponse(UpdateOffer? Update);
