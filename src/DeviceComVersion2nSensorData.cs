/*
 * Downloads logged samples for one sensor port in blocks of up to 1500, each requested with an
 * HTTP GET whose query is a 21-character ASCII command. Incoming data travels from the stream's
 * DataReceived event into DataReceivedComplete, then through an HTTPDecoder into decoder_Decoded.
 * decoder_Decoded appends the decoded bytes to the shared bytes list and pulses wait_object. On
 * the downloading thread, GetBytes, FindByte and WaitForBytes drain that list from the front.
 * Download parses each block into items, turns marker codes on a 16-bit signed channel into event
 * items, checks a one-byte checksum and repeats bad blocks; End detaches the handlers, and
 * Download's finally block calls it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Text;

namespace TView
{
    public class DeviceComVersion2nSensorData : DeviceComVersion2nData
    {
        /// <summary>
        /// Created once in the constructor, so End can remove the same delegate that Download
        /// added.
        /// </summary>
        TViewStreamDataReceivedEventHandler handler;
        /// <summary>
        /// Set whenever decoded data arrives. WaitForBytes reads it to restart its idle timeout.
        /// </summary>
        bool data_arrived;
        /// <summary>
        /// FIFO of decoded response bytes. decoder_Decoded appends to it, and GetBytes and FindByte
        /// remove from the front, all under lock(bytes).
        /// </summary>
        List<byte> bytes;
        DeviceDownloadCallbackDelegate block_callback;
        DeviceInfo device_info;
        DeviceSensorInfoList sensor_info;
        /// <summary>
        /// Collects the items of every accepted block, plus a failed block's items; Download
        /// returns it.
        /// </summary>
        DeviceSensorData sensor_data;

        /// <summary>
        /// Created in Download and set to null in End. DataReceivedComplete drops any data that
        /// arrives while it is null.
        /// </summary>
        HTTPDecoder decoder;

        public delegate void BlockCompleteEventHandler( DeviceComVersion2nSensorData sender, DeviceSensorData block_data, Exception e );
        /// <summary>
        /// Raised by Download only when a block fails its checksum for the last time.
        /// </summary>
        public event BlockCompleteEventHandler BlockComplete;
        /// <summary>
        /// DeviceInfo and SensorInfo start null; callers may set them before Download to avoid
        /// fetching them again.
        /// </summary>
        public DeviceComVersion2nSensorData(DeviceComVersion2n device, DeviceDownloadCallbackDelegate block_callback, int port, DateTime start, int num_samples)
            : base(device)
        {
            sensor_data = new DeviceSensorData(port, start, num_samples);

            handler = new TViewStreamDataReceivedEventHandler(DataReceivedComplete);
            BlockComplete = null;
            BlockCallback = block_callback;
            this.DeviceInfo = null;
            SensorInfo = null;

            decoder = null;

        }
        public DeviceInfo DeviceInfo
        {
            get { return device_info; }
            set { device_info = value; }
        }
        public DeviceSensorInfoList SensorInfo
        {
            get { return sensor_info; }
            set { sensor_info = value; }
        }
        public DeviceDownloadCallbackDelegate BlockCallback
        {
            get { return block_callback; }
            private set { block_callback = value; }
        }
        /// <summary>
        /// Throws for any message that is neither null nor empty; null or "" does nothing.
        /// </summary>
        public void AddError(string e)
        {
            if ( e != null && e.CompareTo("") != 0 )
                throw new DeviceComParseException( e );
        }
        /// <summary>
        /// Returns sensor_data. A DeviceComParseException (a missing 16-bit signed channel or a
        /// final checksum mismatch) is caught here and not rethrown, so the caller receives the
        /// items gathered so far. Any other exception, including an abort or a timeout, is logged
        /// and rethrown, and ExecuteDownload retries the whole request.
        /// </summary>
        public override DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            this.Stream = stream;

            this.decoder = new HTTPDecoder();
            this.decoder.Decoded += decoder_Decoded;

            // Incremented once per accepted block; used only in the send-text log marker.
            int total_samples = 0; // Over the entire run
            int num_samples = 0; // Over the current block
            int num_retries = 0;
            // Offset from sensor_data.Start, in seconds, of the next block. After each accepted
            // block it grows by StorePeriod × block size; for example, StorePeriod 10 and 1500
            // samples add 15000.
            int time_in_seconds = 0;
            DateTime start_time = DateTime.Now;
            uint checksum;

            try
            {
                bytes = new List<byte>();

                // Abort is checked between phases, before each block and inside every byte wait,
                // so AbortDownload stops the run at the next check.
                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                // Get Device Info
                if (this.DeviceInfo == null)
                {
                    // The nested info requests reuse the already open stream and the shared cache,
                    // rather than going through ExecuteDownload.
                    DeviceComVersion2nDeviceInfo di = new DeviceComVersion2nDeviceInfo(Device, -1);
                    this.DeviceInfo = (DeviceInfo)di.Download(stream, cache);
                }

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                // Get Sensor info
                if (SensorInfo == null)
                {
                    DeviceComVersion2nSensorInfo si = new DeviceComVersion2nSensorInfo(Device);
                    SensorInfo = (DeviceSensorInfoList)si.Download(stream, cache);
                }

                // Subscribed under lock(Stream), the same lock that DataReceivedComplete and End
                // take.
                lock (Stream)
                {
                    Stream.DataReceived += handler;
                }


                // A rejected block leaves num_samples unchanged, so the same block is requested
                // again.
                while (num_samples < sensor_data.NumSamples)
                {
                    if (Abort)
                        throw new Exception("Abort signal while waiting for line of data from device.");

                    lock ( Stream )
                    {
                        // For IP streams a socket is opened for each block and closed at the end
                        // of that block.
                        if ( stream.GetType() == typeof( TViewIPPortStream ) )
                            ((TViewIPPortStream)Stream).OpenSocket();

                        // Drops leftover receive data and clears the text logs, so the parse
                        // starts at this block's response.
                        Stream.Consume(Stream.NumReceivable());
                        Stream.ClearReceiveBinaryText();
                        Stream.ClearReceiveText();
                        Stream.ClearSendText();
                    }
                    // How many milliseconds worth of data are in each block?
                    int store_period_milliseconds;
                    // The timestamp arithmetic below treats StorePeriod as seconds per sample.
                    store_period_milliseconds = sensor_info.SensorInfo[sensor_data.Port].StorePeriod;

                    // How much time is elapsed up to this block
                    DateTime block_start = new DateTime(sensor_data.Start.Ticks);

                    // How many blocks are we going to request?
                    const int RequestBlockSize = 1500;
                    // For example, 4000 samples are requested as blocks of 1500, 1500 and 1000.
                    int request_block_size = RequestBlockSize;

                    int num_blocks_retrieved = 0;

                    if (request_block_size > sensor_data.NumSamples - num_samples)
                        request_block_size = sensor_data.NumSamples - num_samples;

                    store_period_milliseconds *= request_block_size;

                    block_start = block_start.Add(TimeSpan.FromSeconds(time_in_seconds));
                    DeviceSensorData block_data = new DeviceSensorData(sensor_data.Port, block_start, request_block_size);

                    // DeviceIPTimeout is in seconds; WaitForBytes takes milliseconds.
                    int wait_millis = TView.Properties.Settings.Default.DeviceIPTimeout * 1000;

                    // Build a message into the device
                    byte[] send_bytes = new byte[21];
                    // Layout: 'd', port + 1, month, day, year − 2000, hour, minute and second,
                    // each as two digits, then the sample count as six digits. For example, port 0
                    // and 1500 samples begin "d01" and end "001500".
                    send_bytes[0] = Convert.ToByte('d');
                    // Only the last two characters are sent, so a value of 100 or more keeps its
                    // last two digits; for example, port 99 sends "00".
                    string block_number = ((sensor_data.Port + 1).ToString("00"));
                    send_bytes[1] = Convert.ToByte(block_number[block_number.Length - 2]);
                    send_bytes[2] = Convert.ToByte(block_number[block_number.Length - 1]);
                    block_number = block_start.Month.ToString("00");
                    send_bytes[3] = Convert.ToByte(block_number[block_number.Length - 2]);
                    send_bytes[4] = Convert.ToByte(block_number[block_number.Length - 1]);
                    block_number = block_start.Day.ToString("00");
                    send_bytes[5] = Convert.ToByte(block_number[block_number.Length - 2]);
                    send_bytes[6] = Convert.ToByte(block_number[block_number.Length - 1]);
                    block_number = (block_start.Year - 2000).ToString("00");
                    send_bytes[7] = Convert.ToByte(block_number[block_number.Length - 2]);
                    send_bytes[8] = Convert.ToByte(block_number[block_number.Length - 1]);
                    block_number = block_start.Hour.ToString("00");
                    send_bytes[9] = Convert.ToByte(block_number[block_number.Length - 2]);
                    send_bytes[10] = Convert.ToByte(block_number[block_number.Length - 1]);
                    block_number = block_start.Minute.ToString("00");
                    send_bytes[11] = Convert.ToByte(block_number[block_number.Length - 2]);
                    send_bytes[12] = Convert.ToByte(block_number[block_number.Length - 1]);
                    block_number = block_start.Second.ToString("00");
                    send_bytes[13] = Convert.ToByte(block_number[block_number.Length - 2]);
                    send_bytes[14] = Convert.ToByte(block_number[block_number.Length - 1]);

                    // request_block_size is at most 1500, so it always fits in six digits.
                    block_number = request_block_size.ToString("000000");
                    send_bytes[15] = Convert.ToByte(block_number[block_number.Length - 6]);
                    send_bytes[16] = Convert.ToByte(block_number[block_number.Length - 5]);
                    send_bytes[17] = Convert.ToByte(block_number[block_number.Length - 4]);
                    send_bytes[18] = Convert.ToByte(block_number[block_number.Length - 3]);
                    send_bytes[19] = Convert.ToByte(block_number[block_number.Length - 2]);
                    send_bytes[20] = Convert.ToByte(block_number[block_number.Length - 1]);

                    lock ( Stream )
                    {
                        // Writes a log marker holding the accepted-block count and the current
                        // retry number.
                        Stream.AddSendText( Environment.NewLine + total_samples + ", " + num_retries + ": " );
                        Stream.ClearReceiveBinaryText();

                        string ss = "GET /request.htm?" + System.Text.Encoding.ASCII.GetString(send_bytes, 0, 21 ) + " HTTP/1.1\r\n\r\n";
                        byte[] bb = System.Text.Encoding.UTF8.GetBytes(ss);
                        Stream.Send(bb, bb.Length);
                    }

                    // Calculate how many bytes will get transmitted
                    int total_bits_in_sample = 0;

                    // Ends up as the last channel that is 16 bits wide and signed. Its decoded
                    // value carries the marker codes checked below.
                    int alt_channel = -1;

                    // total_bits_in_sample sums every channel width; for example, two 16-bit
                    // channels and one 8-bit channel give 40 bits, which becomes 5 bytes per
                    // sample below.
                    for (int i = 0; i < sensor_info.SensorInfo[sensor_data.Port].Channels.Count; i++)
                    {
                        total_bits_in_sample += sensor_info.SensorInfo[sensor_data.Port].Channels[i].Bits;
                        if (sensor_info.SensorInfo[sensor_data.Port].Channels[i].Bits == 16 &&
                           sensor_info.SensorInfo[sensor_data.Port].Channels[i].Signed == true)
                            alt_channel = i;
                    }

                    // block_data is still empty here. The thrown DeviceComParseException is
                    // swallowed by the outer catch, so Download returns the blocks already
                    // accepted.
                    if (alt_channel == -1)
                    {
                        sensor_data.Items.AddRange(block_data.Items);
                        throw new DeviceComParseException("At least 1 channel must be 16 bit signed!");
                    }


                    total_bits_in_sample /= 8;

                    byte[] tdata = new byte[total_bits_in_sample];
                    int[] ok = new int[sensor_info.SensorInfo[sensor_data.Port].Channels.Count];
                    double[] converted_values = new double[sensor_info.SensorInfo[sensor_data.Port].Channels.Count];

                    // checksum is the plain sum of every sample byte in the block. Only its low
                    // byte is compared with the byte the device sends.
                    int j = 0;
                    checksum = 0;
                    DateTime block_timestamp = block_start;

                    for (int n = 0; n < request_block_size; n++)
                    {
                        try
                        {
                            // Get the bytes for the full sample
                            GetBytes(tdata, total_bits_in_sample, wait_millis);
                        }
                        catch (Exception e)
                        {
                            Console.Write(e.Message);
                            throw;
                        }


                        // For each channel, put everything together and parse it in a sample



                        j = 0;
                        // Each channel's bytes are assembled big-endian. A signed channel whose
                        // top bit is set is then converted from two's complement; for example,
                        // 16-bit 0xFFFE = 65534 becomes 65534 − 65536 = −2.
                        for (int i = 0; i < sensor_info.SensorInfo[sensor_data.Port].Channels.Count; i++)
                        {
                            ok[i] = 0;
                            // For example, bytes 0x12 and 0x34 give 0x12 × 256 + 0x34 = 4660.
                            for (int k = 0; k < sensor_info.SensorInfo[sensor_data.Port].Channels[i].Bits / 8; k++)
                            {
                                ok[i] *= 256;

                                checksum += tdata[j];

                                ok[i] += Convert.ToInt32(tdata[j++]);
                            }

                            // Negative sample (i.e. signed)
                            if ((sensor_info.SensorInfo[sensor_data.Port].Channels[i].Signed)
                             && (((ok[i]) & (1 << (sensor_info.SensorInfo[sensor_data.Port].Channels[i].Bits - 1))) != 0))
                               // is negative: This code is saying "if the bit is set at the top of the number, make the sitch negative
                                ok[i] = -(1 << sensor_info.SensorInfo[sensor_data.Port].Channels[i].Bits) + ok[i];
                        }

                        // Capture the specific four 16 bit conditions -32768,-32767,-32766, and -32765, for start and end times
                        bool ts_error = false;
                        // It's some sort of Negative meta-data sample
                        if (ok[alt_channel] == -32768)
                        {
                            // Marker codes with N = device_info.NumChannels: −32768 is test start,
                            // −32767 test end, −32766 + i alarm start for channel i, −32766 + N +
                            // i alarm end, and −32766 + 2N sensor change. For example, N = 2 gives
                            // alarm starts −32766 and −32765, alarm ends −32764 and −32763, and
                            // sensor change −32762. Test and alarm items are stamped one
                            // StorePeriod before block_timestamp.
                            ts_error = true;
                            block_data.Items.Add(
                                new TViewTestStart(
                                    block_timestamp.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod) ));
                        }

                        if (ok[alt_channel] == -32767)
                        {
                            ts_error = true;
                            block_data.Items.Add(
                                new TViewTestEnd(
                                    block_timestamp.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod) ));
                        }

                        for (int i = 0; i < device_info.NumChannels; i++)
                        {
                            if (ok[alt_channel] == (i + (-32766)))
                            {
                                ts_error = true;
                                block_data.Items.Add(
                                    new TViewAlarmStart(
                                        block_timestamp.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod), i));                                
                            }
                        }

                        for (int i = 0; i < device_info.NumChannels; i++)
                        {
                            if (ok[alt_channel] == (device_info.NumChannels + (-32766) + i))
                            {
                                ts_error = true;
                                block_data.Items.Add(
                                    new TViewAlarmEnd(
                                        block_timestamp.AddSeconds(-sensor_info.SensorInfo[sensor_data.Port].StorePeriod), i));
                            }
                        }

                        if (ok[alt_channel] == (-32766 + device_info.NumChannels * 2))
                        {
                            ts_error = true;
                            block_data.Items.Add(
                                new TViewSensorChange(
                                    block_timestamp));
                        }

                        // A marker does not use up a sample slot: n-- makes the loop read another
                        // sample, and block_timestamp does not advance. Missing-sample codes, for
                        // example −32761 to −32730 when N = 2, do use up a slot and advance the
                        // timestamp. Any other value is a real sample: each channel's code is
                        // mapped linearly from MinCode..MaxCode onto
                        // MinMeasurement..MaxMeasurement. For example, codes −32000..32000 onto
                        // −40..120 map code 0 to 40.
                        if (ts_error)
                        {
                            num_blocks_retrieved += 1;
                            n--;
                        }
                        // It's now missing samples:
                        else if (ok[alt_channel] >= (-32765 + device_info.NumChannels * 2) &&
                            ok[alt_channel] <= (-32765 + device_info.NumChannels * 2 + 31))
                        {
                            block_data.Items.Add(new TViewMissingSample(ok[alt_channel]));
                            num_blocks_retrieved += 1;
                            block_timestamp = block_timestamp.AddSeconds(sensor_info.SensorInfo[sensor_data.Port].StorePeriod);
                        }
                        else
                        {
                            // Scale each sensor based on it's raw 16bit code
                            for (int i = 0; i < sensor_info.SensorInfo[sensor_data.Port].Channels.Count; i++)
                                converted_values[i] = ((((double)ok[i] - sensor_info.SensorInfo[sensor_data.Port].Channels[i].MinCode) /
                                       (sensor_info.SensorInfo[sensor_data.Port].Channels[i].MaxCode - sensor_info.SensorInfo[sensor_data.Port].Channels[i].MinCode))
                                        * (sensor_info.SensorInfo[sensor_data.Port].Channels[i].MaxMeasurement
                                         - sensor_info.SensorInfo[sensor_data.Port].Channels[i].MinMeasurement)
                                         + sensor_info.SensorInfo[sensor_data.Port].Channels[i].MinMeasurement);
                            // Finally, make the sample
                            block_data.Items.Add(new TViewSample(converted_values));
                            // Each real sample advances the timestamp by one StorePeriod.
                            block_timestamp = block_timestamp.AddSeconds(sensor_info.SensorInfo[sensor_data.Port].StorePeriod);
                            num_blocks_retrieved += 1;
                        }
                    }

                    // Read the checksum
                    GetBytes(tdata, 1, wait_millis);

                    // Analyze if checksums match
                    block_data.Items.Add(new TViewChecksum(tdata[0]));
                    // After the checksum byte, the loop skips one zero byte per sample byte, then
                    // everything up to a newline. Any other byte found before those is logged as
                    // TViewGarbageByte.
                    num_blocks_retrieved += 1;

                    // Remove all the stuff after the data block
                    for (int i = 0; i < total_bits_in_sample; i++)
                        FindByte( block_data, Convert.ToByte(0), wait_millis);

                    FindByte(block_data, Convert.ToByte('\n'), wait_millis);

                    // Compare the checksums
                    if (((checksum % 256) != tdata[0]))
                    {
                        // For example, a byte sum of 1000 needs a received checksum of 1000 % 256
                        // = 232. num_retries starts at 0, so four mismatches are retried and the
                        // fifth consecutive mismatch fails.
                        if (num_retries > 3)
                        {
                            block_data.Items.Add(new TViewChecksumMismatch((byte)(checksum % 256)));
                            sensor_data.Items.AddRange(block_data.Items);

                            // This is thrown only after both callbacks have seen the failed block.
                            // The outer catch swallows it, so Download returns normally with the
                            // failed block's items included.
                            Exception ex = new DeviceComParseException("Checksum mismatch.  Expected " + checksum.ToString() + ", received " + tdata[0]);

                            try
                            {
                                if (BlockComplete != null)
                                    BlockComplete(this, block_data, ex);

                                if (BlockCallback != null)
                                    BlockCallback(this.Device, block_data, ex);
                            }
                            catch (Exception e)
                            {
                                Debug.log("Unhandled exception " + e.Message + Environment.NewLine + e.StackTrace);
                            }

                            throw ex;
                        }
                        else
                        {
                            // The block is discarded and requested again on the next pass. The
                            // BlockCallback call below still receives this now-empty block_data.
                            block_data.Items.Clear();

                            num_retries += 1;
                        }
                    }
                    else
                    {
                        // TViewEndOfBlock marks an accepted block, and its items are moved into
                        // the result.
                        block_data.Items.Add(new TViewEndOfBlock());
                        num_retries = 0;
                        time_in_seconds += store_period_milliseconds;

                        num_samples += request_block_size;
                        total_samples += 1;
                        sensor_data.Items.AddRange(block_data.Items);
                    }

                    // Called after every block, accepted or discarded. A callback exception is
                    // logged so that it cannot stop the download.
                    try
                    {
                        if (BlockCallback != null)
                            BlockCallback(this.Device, block_data, null );
                    }
                    catch (Exception e)
                    {
                        Debug.log("Unhandled exception " + e.Message + Environment.NewLine + e.StackTrace);
                    }

                    if (Stream.GetType() == typeof(TViewIPPortStream))
                        ((TViewIPPortStream)Stream).CloseSocket();
                }

                DateTime end_time = DateTime.Now;
                TimeSpan ts = end_time.Subtract(start_time);
                double milliseconds = ts.TotalMilliseconds;

                Console.Write("Download took " + milliseconds + " milliseconds");
            }
            catch (Exception e)
            {
                // Exceptions other than DeviceComParseException are rethrown to ExecuteDownload's
                // retry logic.
                if ( e.GetType() != typeof( DeviceComParseException ) )
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
            finally
            {
                
                try
                {
                    // The cleanup steps are guarded separately, so a failure in End still lets the
                    // socket close.
                    End();
                }
                catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }


                try
                {
                    if (Stream.GetType() == typeof(TViewIPPortStream))
                        ((TViewIPPortStream)Stream).CloseSocket();
                }
                catch (Exception e)
                {
                    Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
                }
                
            }

            return sensor_data;
        }
        /// <summary>
        /// Detaches the stream handler and the decoder under lock(Stream). Because decoder becomes
        /// null, any later DataReceivedComplete call drops its data. Calling End again only repeats
        /// the handler removal.
        /// </summary>
        public void End()
        {
            lock (Stream)
            {
                // Turn off the data received handler
                try
                {
                    Stream.DataReceived -= handler;
                }
                catch (Exception)
                {
                }

                if (decoder != null)
                {
                    try
                    {
                        decoder.Decoded -= decoder_Decoded;
                    }
                    catch (Exception)
                    {
                    }
                    decoder = null;
                }
            }
        }

        /// <summary>
        /// Timeout measures idle time: elapsed resets to 0 whenever data arrives during a wait, so
        /// a slow but steady stream never times out. It returns once bytes holds num_bytes. It
        /// throws DeviceComTimeoutException only if fewer bytes are present and nothing arrived
        /// during the last wait.
        /// </summary>
        void WaitForBytes(int num_bytes, int milliseconds)
        {
            if (Abort)
                throw new Exception("Abort signal while waiting for line of data from device.");

            // Waits for data to become available in TCP
            long elapsed = 0;
            int count;
            long before, after;

            lock ( wait_object )
            {
                data_arrived = true;
            }

            lock (bytes)
            {
                count = bytes.Count;
            }

            while (count < num_bytes && elapsed < (long)milliseconds)
            {

                // Cleared before each wait; decoder_Decoded sets it again when bytes arrive.
                data_arrived = false;

                try
                {
                    before = DateTime.Now.Ticks;

                    lock (wait_object)
                    {
                        lock (bytes)
                        {
                            count = bytes.Count;
                        }
                        // The count is checked again under wait_object. decoder_Decoded pulses
                        // under that same lock, so bytes added after this check still wake the
                        // Wait.
                        if (count < num_bytes)
                            Monitor.Wait(wait_object, milliseconds);
                    }

                    after = DateTime.Now.Ticks;

                    // A tick is 100 ns, so dividing by 10000 gives milliseconds.
                    elapsed += ((after - before) / 10000);

                    lock (wait_object)
                    {
                        if (data_arrived == true)
                            elapsed = 0;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                lock (bytes)
                {
                    count = bytes.Count;
                }
            }

            // There is nothing more we can do here if this is still
            // the case
            if (count < num_bytes && data_arrived == false)
                throw new DeviceComTimeoutException("Timed out while waiting for sensor data");
        }

        /// <summary>
        /// Removes bytes from the front until one equals data, logging each skipped byte as a
        /// TViewGarbageByte in sensor_data's items, then removes the matching byte too. While the
        /// list is empty it waits through WaitForBytes, which throws on an idle timeout or an
        /// abort.
        /// </summary>
        void FindByte(DeviceSensorData sensor_data, byte data, int milliseconds)
        {
            while (true)
            {
                lock (bytes)
                {
                    while (bytes.Count > 0)
                    {
                        if (bytes[0] == data)
                        {
                            break;
                        }

                        sensor_data.Items.Add( new TViewGarbageByte(bytes[0]));                        
                        bytes.RemoveAt(0);
                    }

                    if (bytes.Count > 0)
                        break;
                }

                WaitForBytes(1, milliseconds);
            }

            lock (bytes)
            {
                if ( bytes.Count > 0 )
                    bytes.RemoveAt(0);
            }


        }
        /// <summary>
        /// Waits for size bytes, then moves them from the front of the list into data[0..size).
        /// size must not exceed data's length.
        /// </summary>
        void GetBytes(byte[] data, int size, int milliseconds)
        {

            WaitForBytes(size, milliseconds);

            lock (bytes)
            {
                for (int i = 0; i < size; i++)
                {
                    data[i] = bytes[0];
                    bytes.RemoveAt(0);
                }
            }
        }
        /// <summary>
        /// Moves size bytes into the stream's binary log and consumes them from the stream's
        /// buffer. It then passes the raw data to the decoder, which delivers decoded bytes to
        /// decoder_Decoded.
        /// </summary>
        void DataReceivedComplete(object sender, byte[] data, int offset, int size)
        {
            HTTPDecoder current_decoder;
            lock (Stream)
            {
                Stream.MoveReceivedToBinary(size);
                Stream.Consume(size);
                current_decoder = decoder;
            }

            // Called outside the Stream lock. The decoder is read under the lock, and data arriving
            // after End() has cleared it is dropped.
            if (current_decoder != null)
                current_decoder.Received(data, offset, size);
        }

        /// <summary>
        /// Empty deliveries do not mark data as arrived, but they still wake the waiters, which
        /// then re-check their counts.
        /// </summary>
        void decoder_Decoded(byte[] data, int offset, int size)
        {
            if (size > 0)
            {
                lock (wait_object)
                {
                    data_arrived = true;
                }
            }

            lock (bytes)
            {
                for (int i = 0; i < size; i++)
                    bytes.Add(data[i + offset]);
            }

            lock (wait_object)
            {
                Monitor.PulseAll(wait_object);
            }
        }
    }
}
