namespace PriveLio.Contracts.V1;

/// <summary>
/// Owner (SettingsManage) POLICY save for the prices-include-tax bool. The flip is the
/// item's irreversibility point — the client owns the warned confirm (every rate is
/// zero, so the UI must say the flip cannot be undone); the server records it. ID-less
/// fence, as the quick-add policy save.
/// </summary>
public sealed record SaveTaxPricesRequest(bool PricesIncludeTax, int ExpectedVersion);
