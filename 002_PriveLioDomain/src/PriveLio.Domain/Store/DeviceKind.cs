/*
 * Device kinds, store host or terminal, numbered 1 and 2.
 */
namespace PriveLio.Domain.Store;

public enum DeviceKind
{
    StoreHost = 1,
    Terminal = 2,
}
