namespace PriveLio.Desktop.Services;

/// <summary>
/// How the till prints a receipt.
/// </summary>
public enum PrintMode
{
    /// <summary>Rendered in the app only. Nothing reaches any printer.</summary>
    PreviewOnly,

    EscPosRaw,

    /// <summary>Windows driver printing.</summary>
    WindowsDriver,
}
