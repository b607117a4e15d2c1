using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// Given a byte array that holds ASCII data received from a device version 2n and outputted
    /// by the DeviceComVersion2nData download() code, convert the ASCII data into
    /// a set of numbers tokenized by line and data.  That is, a received line contains a bunch
    /// of numbers delimited by spaces.  These are the "tokens" that we can read individually.
    /// Each line is indexed by two integers, its line number and the number of the token on the line.
    /// 
    /// This class is provided as a utility for DeviceComVersion2nInfo and it descendents.
    /// </summary>
    public class DeviceComVersion2nTokens
    {
        /// <summary>
        /// Incoming data sometimes gets split in the middle of a line so we save those partial data between
        /// calls to Received in this variable.
        /// </summary>
        string next_received;
        /// <summary>
        /// Incoming lines are broken into tokens by white space delimeters.  This variable is the tokens held
        /// for all lines as an array of strings for each line.
        /// </summary>
        List<string[]> received;

        public DeviceComVersion2nTokens()
        {
            next_received = "";
            received = new List<string[]>();
        }

        public int NumLines()
        {
            lock (received)
            {
                return received.Count;
            }
        }

        public int NumTokens(int line)
        {
            lock (received)
            {
                // A line that has not arrived yet reports 0 tokens, so callers can poll without
                // going out of range.
                return received.Count > line ? received[line].GetLength(0) : 0;
            }
        }

        public string GetToken(int line, int token)
        {
            lock (received)
            {
                // This throws if the line or token does not exist. Callers check NumLines and
                // NumTokens first.
                return received[line][token].Trim();
            }
        }

        public string[] GetTokens(int line)
        {
            lock (received)
            {
                return (string[])received[line].Clone();
            }
        }

        public string GetLine(int line)
        {
            lock (received)
            {
                string return_line = "";
                for (int i = 0; i < received[line].GetLength(0); i++)
                {
                    if (i > 0)
                        return_line += " ";
                    return_line += received[line][i].Trim();
                }
                return return_line;
            }
        }

        /// <summary>
        /// Receive data given by device, split it at spaces, and store the tokens in received.
        /// </summary>
        /// <param name="data">
        /// An ASCII array received from device.
        /// </param>
        /// <param name="offset">
        /// data[offset] is the valid ASCII part of data.  Before offset is ignored.  Both from zero indexing.
        /// </param>
        /// <param name="size">
        /// The valid size of data.
        /// </param>
        public void Received(byte[] data, int offset, int size)
        {
            lock (received)
            {
                String Received;
                Received = next_received;
                // The text left over from the last call is joined to the new data first, so a line
                // split across chunks is put back together.
                Received = Received + ASCIIEncoding.ASCII.GetString(data, offset, size);
                int line_start_pos = 0;
                for (int i = 0; i < Received.Length; i++)
                    if (Received[i] == '\n')
                    {
                        String line = Received.Substring(line_start_pos, i - line_start_pos);
                        // Trimming removes the CR of a CRLF ending as well as any other outer
                        // whitespace.
                        line = line.Trim();
                        // Move to line_start_pos to the character after the terminating /n every time
                        // we see one regardless of if the line is blank or not.
                        line_start_pos = i + 1;
                        // Don't add blank lines to received, we don't care about them
                        if (line.Length == 0)
                            continue;
                        // An array of tokens for the current line of data
                        String[] tokens = line.Split(' ');
                        received.Add(tokens);
                    }
                // A tail without a newline is held back until the next call completes it.
                if (line_start_pos < Received.Length)
                    next_received = Received.Substring(line_start_pos, Received.Length - line_start_pos);
                else
                    next_received = "";
            }
        }
    }

    /// <summary>
    ///  A tokens object converts incoming ASCII data from a device into rows of tokens such as
    /// "1 param2 param3 param4" and validates that the number of tokens and parses them all with
    /// the correct type (long, double, etc).  This class helps with that task.  
    /// </summary>
    public class DeviceComVersion2nTokenIterator
    {
        /// <summary>
        /// The state we maintain for this iterator, e.g, sychronized line and token offsets.
        /// </summary>
        DeviceComVersion2nInfo info;
        int line;
        int token;

        public DeviceComVersion2nTokenIterator(DeviceComVersion2nInfo info)
        {
            this.info = info;
            line = 0;
            token = 0;
        }

        /// <summary>
        /// Wait until the next token is available from device, or the wait times out.
        /// </summary>
        public string WaitForNextToken(int milliseconds = 0)
        {
            while (true)
            {
                info.WaitForLine(line, milliseconds);
                // Lines with no tokens left are skipped, so the iterator moves on to the first
                // token of the next line.
                if (info.Tokens.NumTokens(line) > token)
                    break;
                line++;
                token = 0;
            }
            // The token index is advanced after it is read, so each call returns the next token
            // exactly once.
            return info.Tokens.GetToken(line, token++);
        }

        /// <summary>
        /// Used to back up the iterator when the wrong class is being used to parse
        /// a block of tokens from the device.  By 'reversing' the iterator we step back
        /// one token, moving to the end of the previous line when needed, before giving
        /// the data to another parser.
        /// </summary>
        public void reverse()
        {
            while (true)
            {
                // Stepping back from token 0 moves to the last token of the previous line. The
                // loop repeats so it passes over lines that report no tokens.
                token--;
                if (token < 0)
                {
                    line--;
                    token = info.Tokens.NumTokens(line);
                }
                else
                    break;
            }
        }

        public int RemainingTokens
        {
            get
            {
                int num_tokens = 0;
                // Only the tokens after the current position on this line are counted, plus every
                // token on the lines after it.
                if (info.Tokens.NumLines() > line && info.Tokens.NumTokens(line) > token)
                    num_tokens += info.Tokens.NumTokens(line) - token;
                int i = line + 1;
                while (info.Tokens.NumLines() > i)
                    num_tokens += info.Tokens.NumTokens(i++);
                return num_tokens;
            }
        }
    }
    // Class: DeviceComVersion2nData
    // Purpose: Abstract class: Common to the I/O access for the device info
    public abstract class DeviceComVersion2nData
    {
        /// <summary>
        /// A thread control mechanism to know when the user has aborted the thread.
        /// </summary>
        bool aborted;
        /// <summary>
        /// A placeholder object for wait() and notify()
        /// </summary>
        protected object wait_object;
        /// <summary>
        /// The device being set.
        /// </summary>
        DeviceComVersion2n device;
        /// <summary>
        /// The stream is normally the ports on a device.  We'll use that by default.
        /// </summary>
        TViewStream stream;

        public DeviceComVersion2nData(DeviceComVersion2n device)
        {
            aborted = false;
            wait_object = new object();
            this.device = device;
            stream = null;
        }

        public virtual bool Abort
        {
            get { return aborted; }
            // The pulse wakes threads blocked in WaitForLine and WaitForTimeout so they see the
            // abort at once instead of after their timeout.
            set { aborted = value; lock (wait_object) { Monitor.PulseAll(wait_object); } }
        }

        public DeviceComVersion2n Device
        {
            get { return device; }
        }

        public TViewStream Stream
        {
            get { return stream; }
            protected set { stream = value; }
        }

        /// <summary>
        /// Return how many times we should retry retrieval of device information.
        /// </summary>
        public virtual int Retries
        {
            get 
            { 
                return Properties.Settings.Default.DeviceIPDownloadRetries;
            }
        }

        /// <summary>
        /// Download information from the device through the given stream.
        /// </summary>
        /// <param name="stream">
        /// The stream to write to (usually iface)
        /// </param>
        /// <param name="cache">
        /// Cache for class devices.
        /// </param>
        /// <returns>
        /// The downloaded information, or null.
        /// </returns>
        abstract public DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache);
    }

    /// <summary>
    /// This class knows how to read device information from version 2n devices.
    /// </summary>
    public abstract class DeviceComVersion2nInfo : DeviceComVersion2nData
    {
        /// <summary>
        /// A utility class for working with ASCII data received from device.
        /// </summary>
        DeviceComVersion2nTokens tokens;
        /// <summary>
        /// A delegate for knowing when the stream data is ready.
        /// </summary>
        TViewStreamDataReceivedEventHandler handler;
        /// <summary>
        /// Tells whether data from the device was received - also used to delay API requests.
        /// </summary>
        bool data_arrived;
        /// <summary>
        /// Storage for parser errors found when reading the device response to the API
        /// requests.  Errors are stored here and thrown together by CheckErrors().
        /// </summary>
        List<string> errors;
        /// <summary>
        /// This class handles incoming chunk transfer encoding data to get just the ASCII results
        /// and hand them to DeviceComVersion2nTokens for processing.
        /// </summary>
        HTTPDecoder decoder;

        public DeviceComVersion2nInfo(DeviceComVersion2n device) : base(device)
        {
            handler = new TViewStreamDataReceivedEventHandler(DataReceivedComplete);
            errors = new List<string>();
        }
        /// <summary>
        /// Store an error that the parser encounter when processing device
        /// response to /request.htm API.
        /// </summary>
        protected void AddError(string e)
        {
            // Null and empty messages are ignored, so CheckErrors throws only when there is real
            // error text.
            if (e != null && e.CompareTo("") != 0)
            {
                errors.Add(e);
            }
        }

        /// <summary>
        /// Throw an exception if the parser found any errors in the API response,
        /// such as when it couldn't convert a number.
        /// </summary>
        protected void CheckErrors()
        {
            if (errors.Count != 0)
            {
                string str = "";
                for (int i = 0; i < errors.Count; i++)
                    str += "\n" + errors[i];
                throw new DeviceComParseException(str);
            }
        }

        public DeviceComVersion2nTokens Tokens
        {
            get { return tokens;}
        }

        /// <summary>
        /// Makes that actual request of device to download its information through the dataport/Stream.  
        /// </summary>
        /// <param name="data">
        /// ASCII data to write to the id port, defines the query to the device API, e.g. GetDevice for
        /// the DeviceComVersion2nDeviceInfo subclass.
        /// </param>
        /// <param name="size">
        /// The size of that data.
        /// </param>
        protected void Start(byte[] data, int size)
        {
            // Each request gets a fresh tokenizer and decoder, so no partial state from an earlier
            // request carries over.
            tokens = new DeviceComVersion2nTokens();
            decoder = new HTTPDecoder();
            decoder.Decoded += new HTTPDecoder.DecodedDelegate(decoder_Decoded);
            lock (Stream)
            {
                // Clear receive buffer
                Stream.Consume(Stream.NumReceivable());
                // Clear text boxes
                Stream.ClearTextBoxes();
                // Add an event handler to receive data from the serial port

                Stream.DataReceived += handler;
                // The query is sent as an HTTP/1.1 GET, and the reply is expected to be chunked,
                // which is the form HTTPDecoder accepts.
                string str = "GET /request.htm?" + ASCIIEncoding.ASCII.GetString(data, 0, size) + " HTTP/1.1\r\n\r\n";

                byte[] b = ASCIIEncoding.ASCII.GetBytes(str);
                Stream.Send(b, b.Length);
            }
        }

        /// <summary>
        /// Wait until the requested line of device information has arrived, or a timeout occurs.
        /// - This function throws "Timeout while waiting for download from device" if no new line
        /// arrives from the device within milliseconds.
        /// </summary>
        public void WaitForLine(int line, int milliseconds)
        {
            if (Abort)
                throw new Exception("Abort signal while waiting for line of data from device.");
            // Wait until we have a line of data.
            int initial_num_lines = tokens.NumLines();
            long total_wait_time_ms = 0;
            while (line >= initial_num_lines)
            {
                // DateTime ticks are 100 ns each, so dividing the difference by 10000 gives
                // milliseconds.
                long start = DateTime.Now.Ticks;
                lock (wait_object)
                {
                    // The count is checked again under the lock, so a pulse that came before this
                    // wait is not missed.
                    if (line >= tokens.NumLines())
                        Monitor.Wait(wait_object, milliseconds);
                }
                long end = DateTime.Now.Ticks;
                total_wait_time_ms += (end - start) / 10000;
                int all_num_lines = tokens.NumLines();
                // Any new line restarts the timeout. The limit therefore applies to silence
                // between lines, not to the whole download.
                if (initial_num_lines < all_num_lines)
                    total_wait_time_ms = 0;

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

                // The exception is thrown only if the time ran out and the requested line is still
                // missing.
                if (total_wait_time_ms > milliseconds && all_num_lines <= line)
                    throw new DeviceComTimeoutException("Timeout while waiting for download from device");
                initial_num_lines = all_num_lines;
            }
        }
        /// <summary>
        /// Make sure that the device has sent the last bits of data.  We wait until no data has been
        /// received for the given number of milliseconds.
        /// </summary>
        protected void WaitForTimeout(int milliseconds)
        {
            if (Abort)
                throw new Exception("Abort signal while waiting for line of data from device.");
            long total_wait_time_ms = 0;
            do
            {
                lock (wait_object)
                {
                    // The flag is cleared and the wait started under separate locks, so data can
                    // arrive in between. That data still pulses and sets the flag, which is seen
                    // after Wait returns.
                    data_arrived = false;
                }
                long start = DateTime.Now.Ticks;
                lock (wait_object)
                {
                    Monitor.Wait(wait_object, milliseconds);
                }
                long end = DateTime.Now.Ticks;
                total_wait_time_ms += (end - start) / 10000;
                // Any data that arrives restarts the quiet period. The method returns only after a
                // full timeout with no data.
                if (data_arrived)
                    total_wait_time_ms = 0;

                if (Abort)
                    throw new Exception("Abort signal while waiting for line of data from device.");

            } while (total_wait_time_ms < milliseconds);
        }

        /// <summary>
        /// Signal the class that we're done with the thread.
        /// </summary>
        public void End()
        {
            lock (Stream)
            {
                Stream.DataReceived -= handler;
                if (decoder != null)
                {
                    // Removing a new delegate instance works, because delegate equality compares
                    // the target and the method.
                    decoder.Decoded -= new HTTPDecoder.DecodedDelegate(decoder_Decoded);
                    decoder = null;
                }
            }

        }
        /// <summary>
        /// This call back gets fired when data is received, we feed it to the decorder.
        /// </summary>
        /// <param name="data">
        /// The data received over the dataport.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <param name="size">
        /// The size of the data after the offset.
        /// </param>
        protected void DataReceivedComplete(object sender, byte[] data, int offset, int size)
         {
            HTTPDecoder current_decoder;
            lock (Stream)
            {
                Stream.MoveReceivedToAscii(size);
                current_decoder = decoder;
            }
            // Decoding runs on the thread that raised the event, outside the Stream lock.
            if (current_decoder != null)
                current_decoder.Received(data, offset, size);
        }

        protected void decoder_Decoded(byte[] data, int offset, int size)
        {
            if (size > 0)
            {
                lock (wait_object)
                {
                    // Only chunks that carry data mark arrival, so a zero-length terminating chunk
                    // does not extend WaitForTimeout.
                    data_arrived = true;
                }
            }
            tokens.Received(data, offset, size);
            lock (wait_object)
            {
                // The pulse comes after the tokens are stored, so a woken WaitForLine sees the new
                // line count.
                Monitor.PulseAll(wait_object);
            }
        }

    }

    /// <summary>
    /// The API code for requesting that a version 2n device enter bootload mode.
    /// </summary>
    public class DeviceComVersion2nRebootToBootloader : DeviceComVersion2nInfo
    {

        public DeviceComVersion2nRebootToBootloader(DeviceComVersion2n device) : base(device) {} 
        /// <summary>
        /// This function does not download any meaningful information from the device, but rather
        /// initiates the reboot API.  First, the function verifies that the device is compatible
        /// using the DeviceComVersion2nDeviceInfo class.  Then, it writes the reboot API
        /// request.  Then the socket to the device is closed.
        /// </summary>
        /// <param name='stream'>
        /// This is the factory created TViewStream created, sometimes the iface but not nessecarily so.
        /// </param>
        /// <param name='cache'>
        /// This is a cache of the Device class, to avoid roundtrips to the device.
        /// </param>
        public override DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            DeviceInfo device = null;
            Stream = stream;
            try
            {
                // This first request checks that the device type supports the reboot command,
                // before anything is sent.
                DeviceComVersion2nDeviceInfo v2n_device = new DeviceComVersion2nDeviceInfo(Device, -1);
                device = (DeviceInfo)v2n_device.Download(stream, cache);

                if (!DeviceTypeCompatible.Test(device.DeviceType, TView.DeviceType.TV2a)) 
                    throw new Exception("This device does not the reboot command");

                // For IP streams the socket has to be connected before Start sends the request.
                if (stream.GetType() == typeof(TViewIPPortStream)) ((TViewIPPortStream)Stream).OpenSocket();

                int timeout_ms = Properties.Settings.Default.DeviceIPTimeout * 1000;
                // Send reboot request
                byte[] reboot_data = new byte[1 + 10];
                reboot_data[0] = System.Convert.ToByte('R');
                string serial_num;
                try
                {
                    // The serial is zero-padded to 10 digits. For example, 12345 becomes
                    // "0000012345". UInt32 holds at most 10 digits, so a valid value fits.
                    serial_num = System.Convert.ToUInt32(device.SerialNumber).ToString().PadLeft(10,'0');
                }
                catch (Exception ex)
                {
                    throw new Exception("Error parsing device serial number " + device.SerialNumber.ToString() + Environment.NewLine + ex.Message);
                }
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                byte[] input = encoding.GetBytes(serial_num);
                if (input.Length > 10)
                    throw new Exception("Device serial number " + device.SerialNumber.ToString() + " doesn't fit into 10 digits.");
                if (input.Length < 10)
                    throw new Exception("Padding of device serial number " + device.SerialNumber.ToString() + " failed to produce 10 digits");
                for (int i = 0; i < input.Length; i++)
                    reboot_data[i + 1] = input[i];
                Start(reboot_data, 1 + 10);
                
                // The device may shut down the socket soon after the command has been processed,
                // so wait until no more data arrives before checking for errors.
                WaitForTimeout(timeout_ms);
                CheckErrors();
            }
            // Parse errors are ignored; any other exception is logged and rethrown.
            catch (Exception ex)
            {
                // Parse errors in the reply are ignored because the device is rebooting. Any other
                // failure is logged and passed on to the caller.
                if (ex.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    throw;
                }
            }
            finally
            {
                try
                {
                    End();
                }
                catch (Exception ex)
                {
                    Debug.log("Unexpected exception caught: " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
                try
                {
                    // The socket is closed in all cases, because the device is about to restart
                    // into bootload mode.
                    if (Stream.GetType() == typeof(TViewIPPortStream)) ((TViewIPPortStream)Stream).CloseSocket();
                }
                catch (Exception ex)
                {
                    Debug.log("Unexpected exception caught: " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
            }
            // There is no download result here, so this always returns null.
            return null;
        }
    }
}
