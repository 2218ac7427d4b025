namespace PriveLio.Desktop.Services;

/// <summary>
/// The scale connection choice.
/// </summary>
public enum ScaleDeviceKind
{
    None,
    Simulator,
    Serial,
}
