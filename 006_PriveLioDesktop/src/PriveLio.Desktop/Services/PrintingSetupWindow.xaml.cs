namespace PriveLio.Desktop.Services;

/// <summary>How the printing test ended.</summary>
public sealed record PrintOutcome(bool Printed, int CopyNumber, string Message);
