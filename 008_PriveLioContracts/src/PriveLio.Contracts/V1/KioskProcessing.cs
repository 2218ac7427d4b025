/*
 * Declares a positional record bundling the inputs of one simulator sale.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Callers may omit Refund and Discount, which then default to false and zero.
/// </summary>
public sealed record SimulatorSaleRequest(int Plu, long WeightOrCount, bool Refund = false, long Discount = 0);
