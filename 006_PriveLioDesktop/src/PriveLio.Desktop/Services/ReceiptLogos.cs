using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>The store's receipt logo as one terminal holds it: the PNG it fetched and what that
/// PNG decodes to.</summary>
/// <param name="Hash">The logo's hash, as the store's document names it.</param>
/// <param name="Png">The fetched PNG.</param>
/// <param name="Image">The decoded bitmap receipts draw from.</param>
public sealed record HeldLogo(string Hash, byte[] Png, RgbImage Image);

/// <summary>Fetches and decodes the store's receipt logo, and decides when to.</summary>
public static class ReceiptLogos
{
    /// <summary>Resolves <paramref name="session"/>'s <c>Logo</c> to the store's current document,
    /// fetching the image only when its hash has changed.</summary>
    /// <remarks>A fetch that fails is not fatal: the previous image (or none) stays until the next
    /// refresh.</remarks>
    public static async Task RefreshAsync(StoreApi api, Session session)
    {
        var hash = session.Store?.Receipt?.Logo?.Hash;
        if (hash is null)
        {
            session.Logo = null;
            return;
        }

        if (session.Logo?.Hash == hash)
            return;

        try
        {
            session.Logo = Read(await api.ReceiptLogoAsync());
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException or FormatException)
        {
        }
    }

    /// <summary>Decodes a fetched logo into what a terminal draws from. <c>null</c> when it carries
    /// no image.</summary>
    public static HeldLogo? Read(ReceiptLogoDto logo)
    {
        if (string.IsNullOrEmpty(logo.Png))
            return null;

        var png = Convert.FromBase64String(logo.Png);
        return new HeldLogo(logo.Hash, png, Png.Decode(png));
    }

    /// <summary>One receipt's logo: its own if it has one, else the held one when the receipt has a
    /// logo row.</summary>
    public static ReceiptDocument Fill(ReceiptDocument doc, HeldLogo? held) =>
        doc.Logo is not null || !doc.HasLogoRow || held is null ? doc : doc with { Logo = held.Image };
}
