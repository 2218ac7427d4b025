namespace PriveLio.Domain.Scales;

public enum ScaleWeightUnit
{
    Kilograms = 1,
    Grams = 2,
}

public enum ScaleLabelKind
{
    /// <summary>Neither: a layout given an unknown kind.</summary>
    Free = 0,
    Weight = 1,
    Price = 2,
}
