namespace PriveLio.Printing;

using System.Globalization;

/// <summary>
/// Where a printer is, as the stored printer name says it: a Windows printer
/// name, or <c>tcp://host</c> / <c>tcp://host:port</c> for a printer plugged
/// straight into the network.
/// </summary>
public static class PrinterTarget
{
    /// <summary>What the stored name must start with for it to be read as an address.</summary>
    public const string NetworkPrefix = "tcp://";

    /// <summary>The port of an ESC/POS network printer, used when the port is
    /// left out.</summary>
    public const int DefaultPort = 9100;

    public static bool IsNetwork(string? target) => target?.StartsWith(NetworkPrefix, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>The settings box as an address, or why not.
    ///
    /// Tolerant of what people paste: with or without the scheme, and with or
    /// without the port, which defaults to 9100.</summary>
    public static bool TryNormalizeNetwork(string? input, out string target, out string? error)
    {
        target = string.Empty;
        var text = (input ?? string.Empty).Trim();
        if (IsNetwork(text))
        {
            text = text[NetworkPrefix.Length..];
        }

        var host = text;
        var port = DefaultPort;

        var colon = text.LastIndexOf(':');
        if (colon >= 0)
        {
            host = text[..colon];
            if (!int.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port is < 1 or > 65_535)
            {
                error = "The printer's port must be a number from 1 to 65535, like 9100.";
                return false;
            }
        }

        if (host.Length is 0 or > 253 || host.Any(c => char.IsWhiteSpace(c) || c is '/' or ':' or '@' or '\\'))
        {
            error = "Enter the printer's IP address, like 192.168.1.50.";
            return false;
        }

        target = $"{NetworkPrefix}{host}:{port}";
        error = null;
        return true;
    }

    /// <summary>The host and port a stored name points at. Only for a name
    /// <see cref="IsNetwork"/> has accepted.</summary>
    public static (string Host, int Port) Parse(string target)
    {
        if (!TryNormalizeNetwork(target, out var normalized, out var error))
        {
            throw new ArgumentException(error, nameof(target));
        }

        var text = normalized[NetworkPrefix.Length..];
        var colon = text.LastIndexOf(':');
        return (text[..colon], int.Parse(text[(colon + 1)..], CultureInfo.InvariantCulture));
    }
}
