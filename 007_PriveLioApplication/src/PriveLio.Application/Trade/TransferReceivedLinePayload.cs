namespace PriveLio.Application.Trade;

internal sealed record TransferReceivedLinePayload(
    Guid LineId,
    decimal ReceivedBaseQty,
    // Produit et valeur reçue de la ligne.
    // Nullables, en queue du primaire.
    Guid? ProductId = null,
    decimal? ReceivedValue = null);
