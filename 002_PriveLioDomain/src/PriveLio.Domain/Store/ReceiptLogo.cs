namespace PriveLio.Domain.Store;

/// <summary>The shop's receipt logo, kept as a PNG.</summary>
public sealed class ReceiptLogo
{
    /// <summary>One per shop.</summary>
    public Guid TenantId { get; set; }

    public byte[] Png { get; set; } = [];
    public string Hash { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
