using System;
using System.Text;
using System.Net.Sockets;

namespace TView
{
    /// <summary>
    /// HTTPDecoder is a state machine for validating HTTP messages.  It does not support the full HTTP spec,
    /// but rather expects chunked transfer coding used to send ASCII data.
    /// </summary>
    public class HTTPDecoder
    {
        /// <summary>
        /// A synchronisation lock.
        /// </summary>
        private object _sync;
        /// <summary>
        /// State for the state machine.
        /// </summary>
        private enum State { HEADER, BODY, BAD };
        /// <summary>
        /// A buffer of hold data as it is received.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// The size of buffer, how many bytes are stored in it.
        /// </summary>
        private int bytes_in_buffer;
        /// <summary>
        /// The pointer into the processing.  This is a very complicated pointers
        /// that is used for partially received chunks.  Nothing up to last_eol is
        /// valid and consistent data and we don't reprocess those bytes.  The
        /// valid data starts at last_eol (inclusive) and ends at bytes_in_buffer.
        /// </summary>
        private int last_eol;
        /// <summary>
        /// Storage for the state of the state machine, HEADER, BODY, or BAD.
        /// </summary>
        private State state;
        /// <summary>
        /// Call back for receiving decoded chunks of data.
        /// <param name="data">Data received from the device.</param>
        /// <param name="offset">Offset into data to where the good bits start.</param>
        /// <param name="size">Number of valid bytes starting at offset.</param>
        /// </summary>
        public delegate void DecodedDelegate(byte [] data, int offset, int size);
        /// <summary>
        /// The event for the caller of HTTPDecoder who uses this to know what the chunks of data are.
        /// </summary>
        public event DecodedDelegate Decoded;

        /// <summary>
        /// Constructor.
        /// </summary>
        public HTTPDecoder()
        {
            _sync = new Object();
            // The buffer starts at 4096 bytes and grows by doubling in Received. It never shrinks.
            buffer = new byte[4096];
            bytes_in_buffer = 0;
            Decoded = null;
            last_eol = 0;
            state = State.HEADER;
        }

        /// <summary>
        /// Shift the data down num_bytes so that the unwanted data is deleted and overways with subsequent bytes.
        /// </summary>
        /// <param name="num_bytes">
        /// A <see cref="System.Int32"/> indicates the number of bytes to dump.
        /// </param>
        public void dump_bytes(int num_bytes)
        {
            // The callers pass num_bytes no larger than bytes_in_buffer. The bytes that remain are
            // copied down to index 0.
            bytes_in_buffer -= num_bytes;
            for (int i = 0; i < bytes_in_buffer; i++)
                buffer[i] = buffer[i + num_bytes];
        }

        /// <summary>
        /// Take the received data and store it in buffer for processing in the state machine, which is handled elsewhere.  Grow the size of
        /// buffer if this latest batch of data cannot be fully held in the existing buffer.  In this case buffer is expanded the the first
        /// power of two times its original size that can hold the data.
        /// </summary>
        /// <param name="data">
        /// Raw data received from device/stream.
        /// </param>
        /// <param name="offset">
        /// The number of bytes in data to ignore at the head of the array.  Indicates that the good part of data starts at data[offset].
        /// </param>
        /// <param name="size">
        /// The number of bytes of data to take starting at offset.  All other values of data are ignored.
        /// </param>
        public void Received(byte[] data, int offset, int size)
        {
            lock (_sync)
            {
                // Doubling keeps the number of reallocations small. For example, with 4096 bytes,
                // 4000 already stored and 5000 arriving, 9000 needs 16384.
                if (bytes_in_buffer + size > buffer.Length) {
                    int new_len = buffer.Length * 2;
                    while (bytes_in_buffer + size > new_len)
                        new_len *= 2;
                    byte[] new_buffer = new byte[new_len];
                    for (int i = 0; i < bytes_in_buffer; i++)
                        new_buffer[i] = buffer[i];
                    buffer = new_buffer;
                }               
                for (int i = 0; i < size; i++)
                    buffer[bytes_in_buffer + i] = data[offset + i];
                bytes_in_buffer += size;
            }
            // Process runs after the lock is released and takes it again itself. Decoded handlers
            // run while that lock is held.
            Process();
        }

        /// <summary>
        /// Process all available data in the state machine defined for EOL HTTP headers.  In this case we received HTTP 200 with
        /// TRANSFER-ENCODING: CHUNKED and we will wait around until we see two EOLs.
        /// </summary>
        /// <returns>
        /// True if more data to process, false if not enough data.
        /// </returns>
        private bool ProcessHeader()
        {
            // Search for end of line
            for (int i = last_eol; i < bytes_in_buffer - 1 && state == State.HEADER; i++)
                if (buffer[i] == 13 && buffer[i + 1] == 10)
                {
                    // A CRLF that starts exactly at the previous line end is an empty line. That
                    // empty line ends the header. The check for last_eol > 0 stops a leading CRLF
                    // from counting as the end.
                    if (last_eol == i && last_eol > 0)
                        state = State.BODY;
                    last_eol = i + 2;
                }
            if (state != State.HEADER)
            {
                // The header is upper-cased so that the status line and the Transfer-Encoding
                // header match regardless of case.
                string header = ASCIIEncoding.ASCII.GetString(buffer, 0, last_eol).ToUpper();
                if (header.IndexOf("HTTP/1.1 200 OK") < 0 || header.IndexOf("TRANSFER-ENCODING: CHUNKED") < 0)
                {
                    Debug.log("Header \"" + header.Replace("\r\n", "\\r\\n") + "\" is not valid.");
                    // A header that is not 200 or not chunked sends the decoder into BAD, which
                    // skips input up to the next empty line.
                    state = State.BAD;
                }
                if (last_eol != 116)
                    Console.Write("Error?");
                // The header is dropped and the cursor reset, so the body is parsed from index 0.
                dump_bytes(last_eol);
                last_eol = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Process all available data in the state machine looking for chunks defined by the ToString(16) of the number in each chunk.
        /// </summary>
        /// <returns>
        /// True if more data to process, false if not enough data.
        /// </returns>
        private bool ProcessBody()
        {
            // boolean indicating whether we processed all we could or we're waiting for more
            // data to complete the message.
            bool data_processed = true;
            while (last_eol < bytes_in_buffer)
            {
                if (bytes_in_buffer - last_eol >= 4)
                {
                    // If "HTTP" appears where a chunk size should be, a new response has begun, so
                    // control goes back to header parsing.
                    string maybe_new_header = ASCIIEncoding.ASCII.GetString(buffer, last_eol, 4);
                    if (maybe_new_header.Equals("HTTP"))
                    {
                        state = State.HEADER;
                        break;
                    }
                }
                int end_of_size = last_eol;
                end_of_size++;
                // The size field is searched for at most 3 hex digits before its CRLF. That caps a
                // chunk at 0xFFF = 4095 bytes.
                while (end_of_size < bytes_in_buffer - 1 && end_of_size - last_eol <= 3) {
                    if (buffer[end_of_size] == 13 && buffer[end_of_size + 1] == 10)
                        break;
                    end_of_size++;
                }

                // See how many bytes are in the chunked length.
                int bytes_in_size_field = end_of_size - last_eol;
                // Not enough data yet for even the chunk size and \r\n
                if (bytes_in_size_field < 1 || bytes_in_buffer - last_eol < 4 + bytes_in_size_field)
                {
                    data_processed = false;
                    break;
                }
                int num_bytes = 0;
                // Format of chunk stream is [1-3 byte num_bytes][\r\n][num_bytes of data][\r\n]
                try
                {
                    // The size is hex, so "1A" means 26 data bytes.
                    num_bytes = Convert.ToInt32(ASCIIEncoding.ASCII.GetString(buffer, last_eol, bytes_in_size_field), 16);
                    if (buffer[last_eol + bytes_in_size_field] != 13 || buffer[last_eol + bytes_in_size_field + 1] != 10)
                        throw new Exception("Chunk size must end with \\r\\n");
                }
                catch (Exception ex)
                {
                    string last_data = ASCIIEncoding.ASCII.GetString(buffer, last_eol, bytes_in_buffer - last_eol).Replace("\r", "\\r").Replace("\n", "\\n");
                    Debug.log("Exception " + ex.Message + " when reading chunk size " + ASCIIEncoding.ASCII.GetString(buffer, last_eol, bytes_in_size_field) + ": " + last_data);
                    state = State.BAD;
                    break;
                }
                // The whole chunk must be buffered before it is used: size digits, CRLF, data and
                // CRLF. For example, "1A\r\n" plus 26 bytes plus "\r\n" is 2+2+26+2 = 32 bytes.
                if (bytes_in_size_field + 2 + num_bytes + 2 <= bytes_in_buffer - last_eol)
                {
                    if (buffer[last_eol + bytes_in_size_field + 2 + num_bytes] != 13 || buffer[last_eol + bytes_in_size_field + 2 + num_bytes + 1] != 10)
                    {
                        string chunk = ASCIIEncoding.ASCII.GetString(buffer, last_eol, bytes_in_size_field + 2 + num_bytes + 2);
                        Debug.log("Invalid chunk: " + chunk);
                        state = State.BAD;
                        break;
                    }
                    if (num_bytes > 0)
                    {
                        try
                        {
                            // Decoded gets a slice of the internal buffer. That slice is
                            // overwritten once dump_bytes runs, so handlers must copy the data
                            // before returning.
                            if (Decoded != null)
                                Decoded(buffer, last_eol + bytes_in_size_field + 2, num_bytes);
                        }
                        catch (Exception ex)
                        {
                            // An exception in a handler is logged and swallowed, so one bad
                            // consumer cannot stall decoding.
                            Debug.log("Ignored expection " + ex.Message + Environment.NewLine + ex.StackTrace);
                        }
                    }
                    // we completed the array, so setup to look for a header
                    else
                        state = State.HEADER;
                    // we completed the chunk, so move the cursor
                    last_eol += bytes_in_size_field + 2 + num_bytes + 2;
                }
                // or the chunk byte size or terminator crossed the buffer boundry so we need to wait for more data
                else
                {
                    data_processed = false;
                    break;
                }
            }
            // Consumed chunks are removed and a partial chunk is moved to the front, so the next
            // call starts again at index 0.
            dump_bytes(last_eol);
            last_eol = 0;
            return data_processed;
        }

        /// <summary>
        /// Attempt to skip the bytes in the buffer until reaching \r\n\r\n indicating that we can resychronize.
        /// </summary>
        /// <returns>
        /// True if processing should continue, false if not.
        /// </returns>
        private bool ProcessBad()
        {
            for (int i = last_eol; i < bytes_in_buffer - 1; i++)
                if (buffer[i] == 13 && buffer[i + 1] == 10)
                {
                    // Two CRLFs in a row, meaning an empty line, are the resync point. Everything
                    // up to and including it is discarded.
                    if (last_eol == i)
                    {
                        state = State.HEADER;
                        dump_bytes(last_eol + 2);
                        last_eol = 0;
                        return true;
                    }
                    last_eol = i + 2;
                    // The extra increment skips the LF just matched, so the next scan starts after
                    // this CRLF.
                    i += 1;
                }
            return false;
        }

        /// <summary>
        /// This method processes all available data until there is not enough data to proceed.  Because of the nature of
        /// this state machine, the while loop in Receive below is not innermost.  That is, ProcessBody() may run for a
        /// long time before we exit it because there is not a complete body to parse.
        /// </summary>
        private void Process()
        {
            bool continue_processing = true;
            lock (_sync)
            {
                // The loop ends when a state handler reports it needs more data, or when no
                // unprocessed bytes remain.
                while (continue_processing && bytes_in_buffer - last_eol > 0)
                {
                    if (state == State.HEADER)
                        continue_processing = ProcessHeader();
                    else if (state == State.BODY)
                        continue_processing = ProcessBody();
                    else if (state == State.BAD)
                        continue_processing = ProcessBad();
                }
            }
        }
    }
}
