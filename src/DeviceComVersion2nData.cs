/*
 * Callback signature receiving the DeviceComVersion2nData sender and an Exception.
 */
using System;

namespace TView
{
    public delegate void DeviceComVersion2nDownloadCompleteEventHandler(DeviceComVersion2nData sender, Exception e);
}
