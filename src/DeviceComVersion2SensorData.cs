/*
 * Downloads the stored samples of one port in blocks of up to 1500 samples and decodes each
 * block's binary reply into sample, marker and diagnostic items. Download hooks
 * DataReceivedComplete to the stream's DataReceived event. That handler appends incoming bytes to
 * the shared bytes list and pulses wait_object, while Download pulls bytes out through FindByte,
 * GetBytes and WaitForBytes. Device and sensor information are fetched first unless they were
 * assigned beforehand, since channel widths, scaling and the store period drive the decoding. A
 * block whose checksum fails is requested again, and End unhooks the handler once the download
 * finishes or fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TView
{
    /// <summary>
    /// Handles the get sensor data function for TView
    /// </summary>
    public class DeviceComVersion2SensorData : DeviceComVersion2Data
    {
        /// <summary>
        /// Raised only when a block still fails its checksum on its last retry, passing the partial
        /// block and the exception.
        /// </summary>
        public delegate void BlockCompleteEventHandler(DeviceComVersion2SensorData sender, DeviceSensorData block_data, Exception e);
        public event BlockCompleteEventHandler BlockComplete;

        /// <summary>
        /// Created once here so that the same delegate instance can be added in Download and
        /// removed in End.
        /// </summary>
        private TViewStreamDataReceivedEventHandler handler;
        /// <summary>
        /// DataReceivedComplete sets this whenever bytes arrive, and WaitForBytes reads it to
        /// restart its silence timer.
        /// </summary>
        private bool data_arrived;
        /// <summary>
        /// A FIFO of received bytes not yet decoded, shared by the receive handler and the decoding
        /// loop; every access locks the list itself.
        /// </summary>
        private List<byte> bytes;
        private DeviceDownloadCallbackDelegate block_callback;

        private DeviceInfo device_info;
        private DeviceSensorInfoList sensor_info;
        private DeviceSensorData sensor_data;

        public DeviceComVersion2SensorData(DeviceComVersion2 device, DeviceDownloadCallbackDelegate block_callback, int port, DateTime start, int num_samples)
            : base(device)
        {
            sensor_data = new DeviceSensorData(port, start, num_samples);
            handler = new TViewStreamDataReceivedEventHandler(DataReceivedComplete);
            BlockComplete = null;
            BlockCallback = block_callback;
            this.DeviceInfo = null;
            this.SensorInfo = null;
        }

        /// <summary>
        /// Either property can be assigned before Download to skip fetching that information from
        /// the device.
        /// </summary>
        public DeviceInfo DeviceInfo { get { return device_info; } set { device_info = value; } }
        public DeviceSensorInfoList SensorInfo { get { return sensor_info; } set { sensor_info = value; } }
        public DeviceDownloadCallbackDelegate BlockCallback { get { return block_callback; } private set { block_callback = value; } }

        /// <summary>
        /// Throws DeviceComParseException for any non-empty message; null or empty is ignored.
        /// </summary>
        public void AddError(string e)
        {
            if ((e != null) && (e.CompareTo("") != 0))
                throw new DeviceComParseException(e);
        }

        /// <summary>
        /// Rebuilds a port address with a new baud rate and keeps whatever follows a second colon.
        /// For example, "COM3:9600:x" with 19200 gives "COM3:19200:x", and "COM3" gives
        /// "COM3:19200".
        /// </summary>
        private string GetComAddress(TViewComPortStream stream, int new_baud)
        {
            string addr = stream.DevicePort.Address;
            string extra = "";
            int index = addr.IndexOf(":");
            if (index > 0)
            {
                int index2 = addr.Substring(index + 1).IndexOf(":");
                if (index2 > 0)
                    extra = addr.Substring(index + 1 + index2);
                addr = addr.Substring(0, index);
            }
            return addr + ":" + new_baud.ToString() + extra;
        }

        public override DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            Stream = stream;
            try
            {
                // block counts failed attempts at the current block, block_num counts accepted
                // blocks, samples counts accepted samples, and samples_passed_time holds the
                // seconds those samples span.
                int block = 0, block_num = 0, samples = 0, samples_passed_time = 0;
                DateTime start = DateTime.Now;

                bytes = new List<byte>();

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                if (DeviceInfo == null)
                {
                    DeviceComVersion2DeviceInfo device_info = new DeviceComVersion2DeviceInfo(Device);
                    DeviceInfo = (DeviceInfo)device_info.Download(stream, cache);
                }

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                if (SensorInfo == null)
                {
                    DeviceComVersion2SensorInfo sensor_info = new DeviceComVersion2SensorInfo(Device);
                    SensorInfo = (DeviceSensorInfoList)sensor_info.Download(stream, cache);
                }

                try
                {
                    // DataReceivedComplete takes the same lock, so it cannot run while stale input
                    // is dropped and the handler is attached.
                    Monitor.Enter(Stream);
                    Stream.Consume(Stream.NumReceivable());
                    Stream.DataReceived += handler;
                    Stream.ClearReceiveBinaryText();
                    Stream.ClearReceiveText();
                    Stream.ClearSendText();
                }
                finally { Monitor.Exit(Stream); }

                // Each pass requests one block. A rejected block repeats with the same start and
                // size, because nothing advances until a block is accepted.
                while (samples < sensor_data.NumSamples)
                {
                    if (Abort)
                        throw new Exception("Abort signal while waiting for line of data from device.");
                    int sample_period = sensor_info.SensorInfo[sensor_data.Port].StorePeriod;
                    DateTime block_time = new DateTime(sensor_data.Start.Ticks);
                    int block_samples = 1500;
                    int checksum = 0;
                    if (block_samples > (sensor_data.NumSamples - samples))
                        block_samples = sensor_data.NumSamples - samples;
                    // sample_period becomes the seconds one whole block spans. For example, a 60 s
                    // store period with 1500 samples moves the next block's start 90000 s later.
                    sample_period *= block_samples;
                    block_time = block_time.Add(TimeSpan.FromSeconds(samples_passed_time));
                    DeviceSensorData block_data = new DeviceSensorData(sensor_data.Port, block_time, block_samples);
                    int milliseconds = 3000;
                    // The command is 21 ASCII bytes: 'd', then the one-based port, month, day,
                    // year minus 2000, hour, minute and second as two digits each, then a
                    // six-digit sample count. For example, port 0 gives "01" and 1500 samples give
                    // "001500". Indexing from the end keeps only the low digits of a wider number.
                    byte[] command = new byte[21];

                    command[0] = Convert.ToByte('d');

                    string text = (sensor_data.Port + 1).ToString("00");
                    command[1] = Convert.ToByte(text[text.Length - 2]);
                    command[2] = Convert.ToByte(text[text.Length - 1]);

                    text = block_time.Month.ToString("00");
                    command[3] = Convert.ToByte(text[text.Length - 2]);
                    command[4] = Convert.ToByte(text[text.Length - 1]);

                    text = block_time.Day.ToString("00");
                    command[5] = Convert.ToByte(text[text.Length - 2]);
                    command[6] = Convert.ToByte(text[text.Length - 1]);

                    text = (block_time.Year - 2000).ToString("00");
                    command[7] = Convert.ToByte(text[text.Length - 2]);
                    command[8] = Convert.ToByte(text[text.Length - 1]);

                    text = block_time.Hour.ToString("00");
                    command[9] = Convert.ToByte(text[text.Length - 2]);
                    command[10] = Convert.ToByte(text[text.Length - 1]);

                    text = block_time.Minute.ToString("00");
                    command[11] = Convert.ToByte(text[text.Length - 2]);
                    command[12] = Convert.ToByte(text[text.Length - 1]);

                    text = block_time.Second.ToString("00");
                    command[13] = Convert.ToByte(text[text.Length - 2]);
                    command[14] = Convert.ToByte(text[text.Length - 1]);

                    text = block_samples.ToString("000000");
                    command[15] = Convert.ToByte(text[text.Length - 6]);
                    command[16] = Convert.ToByte(text[text.Length - 5]);
                    command[17] = Convert.ToByte(text[text.Length - 4]);
                    command[18] = Convert.ToByte(text[text.Length - 3]);
                    command[19] = Convert.ToByte(text[text.Length - 2]);
                    command[20] = Convert.ToByte(text[text.Length - 1]);


                    try
                    {
                        Monitor.Enter(Stream);
                        // Logs the accepted-block number and the retry count ahead of the command
                        // bytes.
                        Stream.AddSendText(Environment.NewLine + block_num.ToString() + ", " + block.ToString() + ": ");
                        Stream.ClearReceiveBinaryText();
                        Stream.Send(command, 21);
                    }
                    finally { Monitor.Exit(Stream); }

                    // Bytes per sample are the channel widths summed and divided by 8; for
                    // example, a 16-bit and an 8-bit channel give 3 bytes. The last 16-bit signed
                    // channel found carries the event codes decoded below.
                    int num_received_bytes = 0;
                    int index_36_channel = -1;
                    for (int channel = 0; channel < sensor_info.SensorInfo[sensor_data.Port].Channels.Count; channel++)
                    {
                        num_received_bytes += sensor_info.SensorInfo[sensor_data.Port].Channels[channel].Bits;
                        if ((sensor_info.SensorInfo[sensor_data.Port].Channels[channel].Bits == 16) &&
                            sensor_info.SensorInfo[sensor_data.Port].Channels[channel].Signed)
                            index_36_channel = channel;
                    }
                    // The thrown DeviceComParseException is absorbed by the outer catch, so
                    // Download returns the items gathered so far.
                    if (index_36_channel == -1)
                    {
                        sensor_data.Items.AddRange(block_data.Items);
                        throw new DeviceComParseException("At least 1 channel must be 16 bit signed!");
                    }
                    num_received_bytes /= 8;
                    // Bytes ahead of the '+' that opens the reply are kept as TViewGarbageByte
                    // items in this block.
                    FindByte(block_data, Convert.ToByte('+'), milliseconds);
                    // Only a first attempt gets a TViewStartOfBlock, since block is nonzero on
                    // retries.
                    if (block == 0)
                    {
                        block_data.Items.Add(new TViewStartOfBlock());
                        checksum++;
                    }
                    byte[] data = new byte[num_received_bytes];
                    int[] raw_value = new int[sensor_info.SensorInfo[sensor_data.Port].Channels.Count];
                    double[] double_value = new double[sensor_info.SensorInfo[sensor_data.Port].Channels.Count];
                    int data_index = 0;
                    uint sensor_checksum = 0;
                    DateTime current_time = block_time;
                    for (int sample = 0; sample < block_samples; sample++)
                    {
                        // Each channel's bytes are combined most significant first, and every byte
                        // is added to sensor_checksum.
                        GetBytes(data, num_received_bytes, milliseconds);
                        data_index = 0;
                        for (int channel = 0; channel < sensor_info.SensorInfo[sensor_data.Port].Channels.Count; channel++)
                        {
                            raw_value[channel] = 0;
                            for (int i = 0; i < (sensor_info.SensorInfo[sensor_data.Port].Channels[channel].Bits / 8); i++)
                            {
                                raw_value[channel] *= 256;
                                sensor_checksum += data[data_index];
                                raw_value[channel] += Convert.ToInt32(data[data_index++]);
                            }
                            // Signed values are sign-extended from their width. For example, a
                            // 16-bit 0xFFFE (65534) has its top bit set and becomes 65534 - 65536
                            // = -2.
                            if (sensor_info.SensorInfo[sensor_data.Port].Channels[channel].Signed)
                            {
                                if ((raw_value[channel] & (1 << (sensor_info.SensorInfo[sensor_data.Port].Channels[channel].Bits - 1))) != 0)
                                    raw_value[channel] = -(1 << sensor_info.SensorInfo[sensor_data.Port].Channels[channel].Bits) + raw_value[channel];
                            }
                        }


                        // On the marker channel, with N = NumChannels: -32768 is test start,
                        // -32767 is test end, -32766 + c is alarm start for channel c, -32766 + N
                        // + c is alarm end for channel c, and -32766 + 2N is a sensor change. Test
                        // and alarm markers are timed one store period before current_time.
                        bool special = false;
                        if (raw_value[index_36_channel] == ((int)short.MinValue))
                        {
                            special = true;
                            block_data.Items.Add(new TViewTestStart(current_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod)));
                        }
                        if (raw_value[index_36_channel] == (short.MinValue + 1))
                        {
                            special = true;
                            block_data.Items.Add(new TViewTestEnd(current_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod)));
                        }
                        for (int channel = 0; channel < device_info.NumChannels; channel++)
                        {
                            if (raw_value[index_36_channel] == (short.MinValue + 2 + channel))
                            {
                                special = true;
                                block_data.Items.Add(new TViewAlarmStart(current_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod), channel));
                            }
                        }
                        for (int channel = 0; channel < device_info.NumChannels; channel++)
                        {
                            if (raw_value[index_36_channel] == (int)(short.MinValue + 2 + device_info.NumChannels + channel))
                            {
                                special = true;
                                block_data.Items.Add(new TViewAlarmEnd(current_time.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod), channel));
                            }
                        }
                        if (raw_value[index_36_channel] == (int)(short.MinValue + 2 + (2 * device_info.NumChannels)))
                        {
                            special = true;
                            block_data.Items.Add(new TViewSensorChange(current_time));
                        }
                        // An event record does not count toward block_samples and does not advance
                        // current_time, so the loop reads one more record in its place.
                        if (special)
                        {
                            checksum++;
                            sample--;
                        }
                        else
                            if (raw_value[index_36_channel] >= (int)(short.MinValue + 2 + (2 * device_info.NumChannels)) &&
                                raw_value[index_36_channel] <= (int)(short.MinValue + 34 + (2 * device_info.NumChannels)))
                        {
                            // The remaining codes up to -32734 + 2N count as a missing sample that
                            // advances time; with N = 2 that range is -32761 through -32730.
                            block_data.Items.Add(new TViewMissingSample(raw_value[index_36_channel]));
                            checksum++;
                            current_time = current_time.AddSeconds(sensor_info.SensorInfo[sensor_data.Port].StorePeriod);
                        }
                        else
                        {
                            // Raw codes are scaled linearly from MinCode..MaxCode onto
                            // MinMeasurement..MaxMeasurement. For example, with codes 0 to 1000
                            // mapped onto -40 to 60, raw 250 becomes 0.25 * 100 - 40 = -15.
                            for (int channel = 0; channel < sensor_info.SensorInfo[sensor_data.Port].Channels.Count; channel++)
                                double_value[channel] = (double)(raw_value[channel] - (double)sensor_info.SensorInfo[sensor_data.Port].Channels[channel].MinCode) / (double)((double)sensor_info.SensorInfo[sensor_data.Port].Channels[channel].MaxCode - (double)sensor_info.SensorInfo[sensor_data.Port].Channels[channel].MinCode) * (sensor_info.SensorInfo[sensor_data.Port].Channels[channel].MaxMeasurement - sensor_info.SensorInfo[sensor_data.Port].Channels[channel].MinMeasurement) + sensor_info.SensorInfo[sensor_data.Port].Channels[channel].MinMeasurement;
                            block_data.Items.Add(new TViewSample(double_value));
                            current_time = current_time.AddSeconds(sensor_info.SensorInfo[sensor_data.Port].StorePeriod);
                            checksum++;
                        }
                    }
                    // The trailer is one checksum byte, then as many zero bytes as there are bytes
                    // per sample, then CR and LF. Any other byte met while seeking these is
                    // recorded as garbage.
                    GetBytes(data, 1, milliseconds);
                    block_data.Items.Add(new TViewChecksum(data[0]));
                    checksum++;
                    for (int channel = 0; channel < num_received_bytes; channel++)
                    {
                        FindByte(block_data, Convert.ToByte((byte)0), milliseconds);
                    }
                    FindByte(block_data, Convert.ToByte('\r'), milliseconds);
                    FindByte(block_data, Convert.ToByte('\n'), milliseconds);

                    // Only the low 8 bits of the byte sum are compared. A mismatch is retried
                    // while block is 3 or less, so five attempts are made before the partial block
                    // is kept and reported and the exception is thrown.
                    if (sensor_checksum % 256 != data[0])
                    {
                        if (block > 3)
                        {
                            block_data.Items.Add(new TViewChecksumMismatch((Byte)(sensor_checksum % 256)));
                            sensor_data.Items.AddRange(block_data.Items);
                            Exception e = new DeviceComParseException("Checksum mismatch.  Expected " + sensor_checksum.ToString() + ", received " + data[0]);
                            try
                            {
                                if (BlockComplete != null) BlockComplete(this, block_data, e);
                                if (BlockCallback != null) BlockCallback(Device, block_data, e);
                            }
                            catch (Exception c)
                            {
                                Debug.log("Unhandled exception " + c.Message + Environment.NewLine + c.StackTrace);
                            }
                            throw e;
                        }
                        else
                        {
                            // The failed items are dropped, so the next pass sends the same
                            // request again.
                            block_data.Items.Clear();
                            block++;
                        }
                    }
                    else
                    {
                        // An accepted block resets the retry count and moves the start time and
                        // the sample count forward.
                        block_data.Items.Add(new TViewEndOfBlock());
                        block = 0;
                        samples_passed_time += sample_period;
                        samples += block_samples;
                        block_num++;
                        sensor_data.Items.AddRange(block_data.Items);
                    }
                    // This also runs after a failed attempt, and then it receives the emptied
                    // block. Callback exceptions are logged and ignored.
                    try
                    {
                        if (BlockCallback != null)
                            BlockCallback(Device, block_data, null);
                    }
                    catch (Exception e) { Debug.log("Unhandled exception " + e.Message + Environment.NewLine + e.StackTrace); }
                }

                DateTime finish = DateTime.Now;
                TimeSpan span = finish.Subtract(start);
                double milli = span.TotalMilliseconds;
                Console.Write("Download took " + milli.ToString() + " milliseconds");
            }
            catch (Exception e)
            {
                // Abort, timeout and every exception other than exactly DeviceComParseException
                // are logged and rethrown after End.
                if (e.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
            finally
            {
                try
                {
                    End();
                }
                catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
            }
            return sensor_data;
        }

        /// <summary>
        /// Detaches the receive handler under the Stream lock; Download calls this from its finally
        /// block.
        /// </summary>
        public void End()
        {
            try
            {
                Monitor.Enter(Stream);
                Stream.DataReceived -= handler;
            }
            finally { Monitor.Exit(Stream); }
        }

        /// <summary>
        /// wait_time sums the milliseconds spent in Monitor.Wait and resets whenever data_arrived
        /// shows new input, so the limit measures silence rather than total time. A slow but steady
        /// trickle therefore never times out.
        /// </summary>
        private void WaitForBytes(int num_bytes, int milliseconds)
        {
            if (Abort)
                throw new Exception("Abort signal while waiting for line of data from device.");

            long wait_time = 0;
            int bytes_available;
            // Because data_arrived starts true, no timeout is raised when enough bytes are already
            // queued and the loop is skipped.
            try { Monitor.Enter(wait_object); data_arrived = true; }
            finally { Monitor.Exit(wait_object); }
            try { Monitor.Enter(bytes); bytes_available = bytes.Count; }
            finally { Monitor.Exit(bytes); }
            while ((bytes_available < num_bytes) && (wait_time < milliseconds))
            {
                data_arrived = false;
                try
                {
                    long start = DateTime.Now.Ticks;
                    // Monitor.Wait releases wait_object, which lets DataReceivedComplete take it,
                    // set data_arrived and wake this wait early with PulseAll.
                    try { Monitor.Enter(wait_object); try { Monitor.Enter(bytes); bytes_available = bytes.Count; } finally { Monitor.Exit(bytes); } if (bytes_available < num_bytes) Monitor.Wait(wait_object, milliseconds); }
                    finally { Monitor.Exit(wait_object); }
                    long end = DateTime.Now.Ticks;
                    // DateTime ticks are 100 ns each, so dividing by 10000 gives milliseconds.
                    wait_time += (end - start) / 10000;
                    try { Monitor.Enter(wait_object); if (data_arrived) wait_time = 0; }
                    finally { Monitor.Exit(wait_object); }
                }
                catch (Exception e) { Console.WriteLine(e.ToString()); }
                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");
                try { Monitor.Enter(bytes); bytes_available = bytes.Count; }
                finally { Monitor.Exit(bytes); }
            }
            // Throws only when bytes are still short and nothing arrived during the last wait.
            if ((bytes_available < num_bytes) && !data_arrived)
                throw new DeviceComTimeoutException("Timed out while waiting for sensor data");
        }

        /// <summary>
        /// Records and drops leading bytes as garbage in the given block until the target byte is
        /// first, waiting for another byte whenever the queue empties; it then removes the target.
        /// The parameter hides the sensor_data field.
        /// </summary>
        private void FindByte(DeviceSensorData sensor_data, byte data, int milliseconds)
        {
            while (true)
            {
                try { Monitor.Enter(bytes); while (bytes.Count > 0) { if (bytes[0] == data) break; sensor_data.Items.Add(new TViewGarbageByte(bytes[0])); bytes.RemoveAt(0); } if (bytes.Count > 0) break; }
                finally { Monitor.Exit(bytes); }
                WaitForBytes(1, milliseconds);
            }
            try { Monitor.Enter(bytes); if (bytes.Count > 0) bytes.RemoveAt(0); }
            finally { Monitor.Exit(bytes); }
        }

        /// <summary>
        /// Copies size bytes from the front of the queue after WaitForBytes returns; data must hold
        /// at least size bytes.
        /// </summary>
        private void GetBytes(byte[] data, int size, int milliseconds)
        {
            WaitForBytes(size, milliseconds);
            try
            {
                Monitor.Enter(bytes);
                for (int i = 0; i < size; i++) { data[i] = bytes[0]; bytes.RemoveAt(0); }
            }
            finally { Monitor.Exit(bytes); }
        }

        /// <summary>
        /// The bytes are moved to the stream's binary log and consumed there, then appended from
        /// offset onto the local queue, and every waiter is woken.
        /// </summary>
        private void DataReceivedComplete(object sender, byte[] data, int offset, int size)
        {
            try
            {
                Monitor.Enter(Stream);
                Stream.MoveReceivedToBinary(size);
                Stream.Consume(size);
            }
            finally { Monitor.Exit(Stream); }

            if (size > 0)
            {
                try { Monitor.Enter(wait_object); data_arrived = true; }
                finally { Monitor.Exit(wait_object); }
            }
            try
            {
                Monitor.Enter(bytes);
                for (int i = 0; i < size; i++) bytes.Add(data[i + offset]);
            }
            finally { Monitor.Exit(bytes); }
            try { Monitor.Enter(wait_object); Monitor.PulseAll(wait_object); }
            finally { Monitor.Exit(wait_object); }
        }
    }
}
