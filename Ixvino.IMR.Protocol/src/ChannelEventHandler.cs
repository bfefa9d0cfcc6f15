/*
 * Delegates for channel and device state-change and liveness events; each passes the sender.
 */
namespace Ixvino.IMR.Protocol
{
    public delegate void ChannelStateChanged(Channel channel);

    public delegate void ChannelAlived(Channel channel);

    public delegate void DeviceAlived(Device device);

    public delegate void DeviceStateChanged(Device device);
}
