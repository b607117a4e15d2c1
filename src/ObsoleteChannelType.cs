/*
 * Same names and integer values 0 to 3 as DeviceChannelType, under a TVIEW prefix.
 */
namespace TView
{
    public enum ObsoleteChannelType
    {
        TVIEW_CHANNEL_TYPE_UNKNOWN = 0,
        TVIEW_CHANNEL_TYPE_NONE = 1,
        TVIEW_CHANNEL_TYPE_TEMPERATURE = 2,
        TVIEW_CHANNEL_TYPE_HUMIDITY = 3
    }

}
