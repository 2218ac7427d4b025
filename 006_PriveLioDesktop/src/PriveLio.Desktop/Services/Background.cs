using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Services;

/// <summary>Work the cashier did not ask for: fetching something while a screen finishes drawing, or posting to the screen facing the customer.
///
/// An exception that escapes an `async void` event handler has nowhere to go and takes the process down, so whatever this work throws is caught here.
///
/// The store refusing, the store being out of reach, or a cancelled wait is let go. Anything else is put in as a crash report, named by `where`.</summary>
public static class Background
{
    public static async Task RunAsync(Func<Task> work, string where)
    {
        try
        {
            await work();
        }
        catch (Exception caught) when (caught is ApiException or StoreUnreachableException or OperationCanceledException)
        {
        }
        catch (Exception caught)
        {
            CrashReporter.Current?.Capture(caught, where);
        }
    }
}
