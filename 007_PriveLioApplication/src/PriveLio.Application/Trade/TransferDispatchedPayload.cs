namespace PriveLio.Application.Trade;

internal sealed record TransferDispatchedPayload(
    Guid Id,
    string Number,
    Guid FromStoreBranchId,
    Guid ToStoreBranchId,
    DateOnly BusinessDate,
    decimal ValueTotal,
    string? Reason,
    IReadOnlyList<TransferItemPayload> Lines,
    string FromBranchCode,
    string FromBranchName,
    // Libellé du dépôt source et indicateur de partage des règles
    // de codes-barres.
    Guid? FromLocationId = null,
    string? FromLocationName = null,
    bool? SharesBarcodeRules = null,
    string? InStorePrefix = null,
    // 'Saisi par'. Toujours nullables pour compat historique.
    Guid? StaffId = null,
    string? StaffName = null,
    // Idempotence métier : identifiant de commande du transfert.
    // Nullable pour le contrat historique ; les nullables sont en
    // queue du primaire.
    Guid? CommandId = null,
    // Nom de l'utilisateur qui a approuvé le transfert.
    string? ApprovedByName = null);
