/*
 * Declares the callback signature for device-change notifications.
 */
namespace ici
{
    public delegate void OnDeviceChangedDelegate(ici.ips.Device dev);
}
