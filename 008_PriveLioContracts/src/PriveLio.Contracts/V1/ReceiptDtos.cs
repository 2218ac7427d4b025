namespace PriveLio.Contracts.V1;

using System.Collections.Generic;

/// <summary>Languages the receipt can be rendered in.</summary>
public static class ReceiptLanguages
{
    public const string English = "en";
    public const string Urdu = "ur";
    public const string Both = "both";

    public static IReadOnlyList<string> All { get; } = [English, Urdu, Both];
}

/// <summary>
/// How each item is labelled on the line itself. Distinct from <see cref="ReceiptLanguages"/>.
/// </summary>
public static class ReceiptItemNames
{
    public const string English = "english";
    public const string Urdu = "urdu";
    public const string Both = "both";

    public static IReadOnlyList<string> All { get; } = [English, Urdu, Both];
}

/// <summary>Receipt type size.</summary>
public static class ReceiptFontSizes
{
    public const string Normal = "normal";
    public const string Large = "large";

    public static IReadOnlyList<string> All { get; } = [Normal, Large];
}

/// <summary>
/// Metadata for the receipt logo without its image data, so a caller can check whether a stored
/// logo exists and compare its <see cref="Hash"/> without transferring the PNG.
/// </summary>
public sealed record ReceiptLogoInfoDto(string Hash, int WidthPx, int HeightPx);

/// <summary>
/// One stored receipt logo, including its PNG data.
/// </summary>
public sealed record ReceiptLogoDto(string Hash, int WidthPx, int HeightPx, string Png);
