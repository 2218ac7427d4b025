/*
 * Carries the khata setting codes to save, with ExpectedVersion in place of Version.
 */
namespace PriveLio.Contracts.V1;

public sealed record SaveKhataSettingsRequest(string OverLimit, string Overdue, int? OverdueDays, string PaymentAllocation, int ExpectedVersion);
