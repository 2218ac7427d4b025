/*
 * Recognises this PC's own store server by a loopback host with matching scheme and port. Decides
 * when a saved loopback address should be swapped for it: the terminal is unpaired, nothing was
 * chosen for this run, and a local server is installed or answering.
 */
namespace PriveLio.Desktop.Services;

public static class StoreAddress
{
    public static readonly Uri ThisPc = new("http://127.0.0.1:47520/");

    public static bool IsThisPc(Uri address) =>
        address.IsLoopback
        && address.Scheme == ThisPc.Scheme
        && address.Port == ThisPc.Port;

    public static bool ShouldUseThisPc(
        Uri saved,
        bool paired,
        bool setForThisRun,
        bool serviceInstalled,
        bool thisPcAnswers) =>
        saved.IsLoopback
        && !paired
        && !setForThisRun
        && !IsThisPc(saved)
        && (serviceInstalled || thisPcAnswers);
}
