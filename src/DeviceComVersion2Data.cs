/*
 * Callback signature receiving the DeviceComVersion2Data sender and an Exception.
 */
using System;

namespace TView
{
    public delegate void DeviceComVersion2DownloadCompleteEventHandler(DeviceComVersion2Data sender, Exception e);
}
