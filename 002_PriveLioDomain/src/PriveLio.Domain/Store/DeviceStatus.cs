/*
 * Whether a device is active or deactivated, numbered 1 and 2.
 */
namespace PriveLio.Domain.Store;

public enum DeviceStatus
{
    Active = 1,
    Deactivated = 2,
}
