namespace PriveLio.Contracts.V1;

/// <summary>
/// The paper format a bill is rendered for.
/// </summary>
public enum PrintFormatDto
{
    /// <summary>Thermal58 is a 58 mm thermal roll.</summary>
    Thermal58 = 1,

    /// <summary>Thermal80 is an 80 mm thermal roll.</summary>
    Thermal80 = 2,

    /// <summary>A4 is an A4 sheet.</summary>
    A4 = 3,
}
