namespace PriveLio.Application.Settings;

/// One choice of the settings page's "accounts money moves from and to" list:
/// `AccountCode` is the choice's code, `MoneyAccountId` the account's id.
public sealed record MoneyChoice(string AccountCode, Guid? MoneyAccountId, string Name);
