using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Services;

/// <summary>Sends the held bills the till has been keeping to the main computer.
///
/// Each bill goes over as a hold request carrying its lines, note, customer and counter, marked as an offline draft. A bill handed over is released from the till; a bill the main computer refuses stays where it is.</summary>
public static class HeldBillHandOver
{
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    public static HoldBillRequest Request(CartStore.Cart cart, Guid counterId, bool offline) =>
        new(
            cart.Id,
            counterId,
            cart.CustomerId,
            cart.PriceTier,
            cart.Lines.Select(l => new HeldLineInput(
                l.ProductId, l.UnitId, l.Qty,
                l.DiscountPercent is > 0 ? l.DiscountPercent : null,
                l.Measure, l.UnitPrice)).ToList(),
            cart.Note,
            cart.CustomerId is null ? cart.BuyerName : null,
            cart.CustomerId is null ? cart.BuyerPhone : null,
            cart.Total,
            offline ? cart.SavedAtUtc : null,
            offline);

    /// <summary>One hand-over runs at a time. It stops at the first bill the main computer cannot be reached for, and reports how many went over and which were dropped.</summary>
    public static async Task<Outcome> RunAsync(StoreApi api, CartStore carts, Session session)
    {
        if (session.Store?.HeldBills is null || session.Login is null || carts.AllHeld().Count == 0)
        {
            return Outcome.None;
        }

        await OneAtATime.WaitAsync();
        try
        {
            var handed = 0;
            var dropped = new List<string>();
            foreach (var (counterId, cart) in carts.AllHeld())
            {
                try
                {
                    await HandAsync(api, cart, counterId, session);
                    carts.Release(counterId, cart.Id);
                    handed++;
                }
                catch (ApiException caught) when (caught.Code == "held_bill.closed")
                {
                    // Keeping it would send the same one around every time.
                    carts.Release(counterId, cart.Id);
                    dropped.Add($"{Describe(cart)}: {caught.Message}");
                }
                catch (ApiException)
                {
                    // The main computer answered and refused it, so the bill stays put.
                }
                catch (StoreUnreachableException)
                {
                    return new Outcome(handed, dropped, Unreachable: true);
                }
            }
            return new Outcome(handed, dropped, Unreachable: false);
        }
        finally
        {
            OneAtATime.Release();
        }
    }

    /// <summary>First at the counter the bill was made on, then at the till's own counter when the main computer does not know that one.</summary>
    private static async Task HandAsync(StoreApi api, CartStore.Cart cart, Guid counterId, Session session)
    {
        try
        {
            await api.HoldBillAsync(Request(cart, counterId, offline: true));
        }
        catch (ApiException caught) when (caught.Code == "not_found" && caught.Field("entity") == "Counter" && counterId != session.Counter.Id)
        {
            await api.HoldBillAsync(Request(cart, session.Counter.Id, offline: true));
        }
    }

    private static string Describe(CartStore.Cart cart) =>
        (cart.Note ?? cart.CustomerName ?? "A held bill") + $" ({cart.Lines.Count} {(cart.Lines.Count == 1 ? "line" : "lines")})";

    public sealed record Outcome(int Handed, IReadOnlyList<string> Dropped, bool Unreachable)
    {
        public static Outcome None { get; } = new(0, Array.Empty<string>(), false);
    }
}
