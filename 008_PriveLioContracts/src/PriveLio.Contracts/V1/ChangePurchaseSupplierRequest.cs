namespace PriveLio.Contracts.V1;

/// <summary>
/// Move a posted purchase to the supplier it should have been on.
/// </summary>
public sealed record ChangePurchaseSupplierRequest(
    Guid CommandId,
    Guid SupplierId,
    string Reason);
