/*
 * Download callback receiving the device, its DeviceDownloadInfo and an Exception.
 */
using System;

namespace TView
{
    public delegate void DeviceDownloadCallbackDelegate(DeviceCom device, DeviceDownloadInfo info, Exception e);

}
