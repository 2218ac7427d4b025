namespace PriveLio.Domain.Scales;

public enum ScaleWeightUnit
{
    Kilogram = 1,
    Gram = 2,
}

public enum ScaleLabelKind
{
    Weight = 1,
    Price = 2,
}
