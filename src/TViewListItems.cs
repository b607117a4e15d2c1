/*
 * Items of a parsed stream that carry only a value and their display text through ToString: block
 * start and end markers, a checksum, a checksum mismatch, and a stray byte.
 */
namespace TView
{
    public class TViewStartOfBlock : TViewItem
    {
        public override string ToString()
        {
            return "Start of block";
        }
    }

    public class TViewEndOfBlock : TViewItem
    {
        public override string ToString()
        {
            return "End of block";
        }
    }

    public class TViewChecksum : TViewItem
    {
        private int checksum;

        public TViewChecksum(int checksum)
        {
            this.checksum = checksum;
        }

        public int CheckSum
        {
            get { return checksum; }
        }

        public override string ToString()
        {
            return "Checksum " + CheckSum.ToString();
        }
    }

    /// <summary>
    /// Holds only the expected checksum, not the one that was received.
    /// </summary>
    public class TViewChecksumMismatch : TViewItem
    {
        private int expected_checksum;

        public TViewChecksumMismatch(int expected_checksum)
        {
            this.expected_checksum = expected_checksum;
        }

        public int ExpectedCheckSum
        {
            get { return expected_checksum; }
        }

        public override string ToString()
        {
            return "Checksum mismatch.  Expected " + ExpectedCheckSum.ToString();
        }
    }

    public class TViewGarbageByte : TViewItem
    {
        private byte value;

        public TViewGarbageByte(byte value)
        {
            this.value = value;
        }

        public byte Value
        {
            get { return value; }
        }

        /// <summary>
        /// The byte prints in decimal, so 255 reads "Garbage byte 255".
        /// </summary>
        public override string ToString()
        {
            return "Garbage byte " + Value.ToString();
        }
    }

}
