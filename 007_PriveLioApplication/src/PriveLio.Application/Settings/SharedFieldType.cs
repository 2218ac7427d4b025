namespace PriveLio.Application.Settings;

/// <summary>How a shared setting's value is read off the wire.</summary>
public enum SharedFieldType { Bool, Int, Decimal, Text }
