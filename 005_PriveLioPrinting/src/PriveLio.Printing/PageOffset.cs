namespace PriveLio.Printing;

/// <summary>
/// A label on continous (roll) stock is hard to centre, so the shop can shift
/// the whole layout by a few millimetres without redesigning the template.
///
/// Signed, so the layout can move either way on each axis.
/// </summary>
public sealed record PageOffset(decimal XMm, decimal YMm)
{
    /// <summary>The most the layout is shifted either way on an axis.</summary>
    public const decimal MaxMm = 10;

    public static PageOffset None { get; } = new(0, 0);

    /// <summary>The shift in points, never more than the margin, so it moves the
    /// label but cannot push part of it off the page.</summary>
    public float XPoints(float marginPoints) => Points(XMm, marginPoints);

    /// <summary>The vertical counterpart of <see cref="XPoints"/>.</summary>
    public float YPoints(float marginPoints) => Points(YMm, marginPoints);

    private static float Points(decimal mm, float margin)
    {
        var clamped = (float)decimal.Clamp(mm, -MaxMm, MaxMm);
        return Math.Clamp(clamped * 72f / 25.4f, -margin, margin);
    }
}
