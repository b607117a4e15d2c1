/*
 * Holds one block of downloaded sensor samples: the port, start time and sample count, fixed at
 * construction, plus a TViewItem list that starts empty.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TView
{
    public class DeviceSensorData : DeviceDownloadInfo
    {
        int port;
        DateTime start;
        int num_samples;
        List<TViewItem> items;

        public DeviceSensorData(int port, DateTime start, int num_samples)
            : base()
        {
            this.port = port;
            this.start = start;
            this.num_samples = num_samples;
            this.items = new List<TViewItem>();
        }

        public int Port { get { return port; } }
        public DateTime Start { get { return start; } }
        public int NumSamples { get { return num_samples; } }
        /// <summary>
        /// The setter replaces the list wholesale, so a reference taken earlier is no longer the
        /// object's list.
        /// </summary>
        public List<TViewItem> Items { get { return items; } set { items = value; } }
    }
}
