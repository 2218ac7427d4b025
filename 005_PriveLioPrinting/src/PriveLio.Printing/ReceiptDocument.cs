using PriveLio.Contracts;

namespace PriveLio.Printing;

public sealed record ReceiptDocument(
    string DocumentType,
    Guid DocumentId,
    string Number,
    int CopyNumber,             // 0 = original, 1..n = copy
    bool OpenDrawer,
    IReadOnlyList<ReceiptRow> Rows,
    int Copies = 1)
{
    public bool IsCopy => CopyNumber > 0;
    public bool RightToLeft { get; init; }
    public bool LargeText { get; init; }
    /// <summary>The logo, when there is one; null otherwise.</summary>
    public RgbImage? Logo { get; init; }
    public bool HasLogoRow => Rows.Any(r => r.Kind == RowKind.Logo);
}
