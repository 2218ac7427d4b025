using PriveLio.Hardware.Scales;

namespace PriveLio.Desktop.Services;

/// <summary>
/// How to talk to a scale — the adapter and the byte source named apart.
/// </summary>
public sealed record ScaleConnection(
    IScaleAdapter Adapter,
    IScaleByteSource? Source = null);
