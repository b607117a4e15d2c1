/*
 * Channel kinds with fixed integer values 0 to 3, unknown being zero.
 */
namespace TView
{
    public enum DeviceChannelType
    {
        DEVICE_CHANNEL_TYPE_UNKNOWN = 0,
        DEVICE_CHANNEL_TYPE_NONE = 1,
        DEVICE_CHANNEL_TYPE_TEMPERATURE = 2,
        DEVICE_CHANNEL_TYPE_HUMIDITY = 3
    }

}
