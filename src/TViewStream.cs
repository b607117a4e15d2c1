/*
 * Defines the abstract base for device streams: subclasses supply the transport operations and
 * call RaiseDataSent and RaiseDataReceivedComplete, while the base mirrors traffic into optional
 * debug text boxes. Received bytes appear as hex in the receive box and are also recorded as
 * chunks in a locked list. MoveReceivedToAscii and MoveReceivedToBinary take the oldest bytes off
 * both and show them again as ASCII or hex in other boxes, and assigning a new receive box replays
 * the recorded chunks. Text-box work is marshalled with Invoke or BeginInvoke to each box's own
 * thread. Streams compare equal when they share a runtime type and DevicePort.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Collections.Generic;

namespace TView
{
    public abstract class TViewStream : IEquatable<TViewStream>
    {
        /// <summary>
        /// Transport operations left to subclasses; when no DataReceived handler exists,
        /// RaiseDataReceivedComplete calls Consume with NumReceivable to discard what is waiting.
        /// </summary>
        public abstract void Open();
        public abstract void Close();
        public abstract void Send(byte[] data, int size);
        public abstract int NumReceivable();
        public abstract void Receive(byte[] data, int size);
        public abstract string Receive(int size);
        public abstract void Peek(byte[] data, int size);
        public abstract void Consume(int size);

        public event TViewStreamDataReceivedEventHandler DataReceived;
        public event TViewStreamDataSentEventHandler DataSent;

        private TextBox _send_textbox;
        private TextBox _receive_textbox;
        /// <summary>
        /// Guards _receive_buffer, including replacing it in the ReceiveTextBox setter.
        /// </summary>
        private object _receive_buffer_lock;
        /// <summary>
        /// Received chunks, oldest first, in the same order as their hex text in the receive box;
        /// the Move and Drop methods remove bytes from the front of both.
        /// </summary>
        private List<byte[]> _receive_buffer;
        private TextBox _receive_ascii_textbox;
        private TextBox _receive_binary_textbox;

        public TViewStream(DevicePort device_port)
        {
            this.device_port = device_port;
            DataReceived = null;
            DataSent = null;
            _send_textbox = null;
            _receive_textbox = null;
            _receive_buffer_lock = new object();
            _receive_buffer = new List<byte[]>();
            _receive_ascii_textbox = null;
            _receive_binary_textbox = null;
        }

        /// <summary>
        /// Each handler is rebound by method name to target, and its original target object is not
        /// used. CreateDelegate throws if target's type has no matching instance method with that
        /// name.
        /// </summary>
        public void CopyEventHandlers(TViewStream target)
        {
            foreach (TViewStreamDataReceivedEventHandler eh in DataReceived.GetInvocationList())
            {
                System.Reflection.MethodInfo targetMethodInfo = eh.Method;
                Delegate d = Delegate.CreateDelegate(typeof(TViewStreamDataReceivedEventHandler), target, targetMethodInfo.Name);
                target.DataReceived += (TViewStreamDataReceivedEventHandler)d;
            }

            foreach (TViewStreamDataSentEventHandler eh in DataSent.GetInvocationList())
            {
                System.Reflection.MethodInfo targetMethodInfo = eh.Method;
                Delegate d = Delegate.CreateDelegate(typeof(TViewStreamDataSentEventHandler), target, targetMethodInfo.Name);
                target.DataSent += (TViewStreamDataSentEventHandler)d;
            }
        }

        protected DevicePort device_port;
        public DevicePort DevicePort { get { return device_port; } }


        public TextBox SendTextBox
        {
            get { return _send_textbox; }
            set { _send_textbox = value; }
        }

        public TextBox ReceiveTextBox
        {
            get { return _receive_textbox;  }
            set {
                // Reassigning the same box returns early, so its text is not cleared and rebuilt.
                if (_receive_textbox == value) return;

                List<byte[]> first_buffer;
                int i;

                lock (_receive_buffer_lock) {
                    // The old list is set aside before ClearReceiveText, which empties the current
                    // list. Replaying it through AddReceiveText writes the hex into the new box
                    // and records the chunks into the new list. The lock is re-entrant on the same
                    // thread, so the nested locks in those calls do not block.
                    first_buffer = _receive_buffer;
                    _receive_buffer = new List<byte[]>();
                    _receive_textbox = value;
                    ClearReceiveText();
                    if (first_buffer != null) for (i = 0; i < first_buffer.Count; i++) AddReceiveText(first_buffer[i], 0, first_buffer[i].Length);
                }
            }
        }

        public TextBox ReceiveAsciiTextBox
        {
            get { return _receive_ascii_textbox; }
            set { _receive_ascii_textbox = value; }
        }

        public TextBox ReceiveBinaryTextBox
        {
            get { return _receive_binary_textbox; }
            set { _receive_binary_textbox = value; }
        }

        public void ClearTextBoxes()
        {
            ClearSendText();
            ClearReceiveText();
            ClearReceiveAsciiText();
            ClearReceiveBinaryText();
        }


        delegate string GetCallback(TextBox textbox);
        private string GetText(TextBox textbox)
        {
            if (textbox == null) return "";
            else if (textbox.InvokeRequired)
            {
                GetCallback d = new GetCallback(GetText);
                // Invoke is synchronous, so the text read on the box's thread can be returned; a
                // null or disposed box gives an empty string.
                return (string)textbox.Invoke(d, new object[] { textbox });
            }
            else if (!textbox.IsDisposed) return textbox.Text;
            else return "";
        }

        delegate void AddCallback(TextBox textbox, string s);
        private void AddText(TextBox textbox, string s)
        {
            if (textbox == null) return;
            else if (textbox.InvokeRequired)
            {
                AddCallback d = new AddCallback(AddText);
                // BeginInvoke queues the append and returns at once, so appends from one thread
                // land in the order they were made.
                textbox.BeginInvoke(d, new object[] { textbox, s });
            }
            else if (!textbox.IsDisposed) lock (DeviceComDebugForm.TextLock) textbox.AppendText(s);
        }

        public void AddSendText(string s)
        {
            AddText(_send_textbox, s);
        }

        delegate void AddReceiveCallback(byte[] buffer, int offset, int size);
        public void AddReceiveText(byte[] buffer, int offset, int size)
        {
            byte[] temp;
            int i;
            TextBox textbox = _receive_textbox;

            // From another thread the copied chunk is recorded on the box's thread, in turn with
            // the moves and clears queued there, so the list and the box change in the same order.
            if ((textbox != null) && textbox.InvokeRequired)
            {
                // The slice is copied before queuing because the caller's array may change before
                // the queued call runs.
                temp = new byte[size];
                Array.Copy(buffer, offset, temp, 0, size);
                textbox.BeginInvoke(new AddReceiveCallback(AddReceiveText), new object[] { temp, 0, size });
                return;
            }

            // record everything that's added to the receive text box
            // (so that it can be rebuilt if the user connects to
            //  a device that's already streaming data)
            lock (_receive_buffer_lock) {
                // BitConverter.ToString puts dashes between bytes and one more is added, so each
                // byte takes exactly three characters. For example, bytes 0A 1B give "0A-1B-", six
                // characters, which is what RemoveReceiveText's 3 * count relies on.
                AddText(_receive_textbox, BitConverter.ToString(buffer, offset, size) + "-");

                temp = new byte[size];
                for (i = 0; i < size; i++) temp[i] = buffer[i + offset];
                _receive_buffer.Add(temp);
            }
        }

        public void AddReceiveAsciiText(string s)
        {
            AddText(_receive_ascii_textbox, s);
        }

        public void AddReceiveBinaryText(string s)
        {
            AddText(_receive_binary_textbox, s);
        }

        protected void RaiseDataReceivedComplete(object sender, byte[] data, int offset, int size)
        {
            // With no subscriber, all receivable data is consumed so it does not pile up.
            if (DataReceived != null) DataReceived(sender, data, offset, size);
            else Consume(NumReceivable());
        }

        protected void RaiseDataSent(object sender, byte[] data, int size)
        {
            // Sent bytes are echoed to the send box as ASCII before subscribers are notified.
            AddSendText(Encoding.ASCII.GetString(data, 0, size));
            if (DataSent != null) DataSent(sender, data, size);
        }

        delegate void RemoveCallback(TextBox textbox, int count);
        private void RemoveText(TextBox textbox, int count)
        {
            // A count of zero leaves the box unchanged.
            if ((textbox == null) || (count == 0)) return;
            else if (textbox.InvokeRequired)
            {
                RemoveCallback d = new RemoveCallback(RemoveText);
                textbox.BeginInvoke(d, new object[] { textbox, count });
            }
            else if (!textbox.IsDisposed)
            lock (DeviceComDebugForm.TextLock)
            {
                // A negative count, or one at least the text length, clears the box; otherwise the
                // first count characters are cut. For example, "0A-1B-2C-" trimmed by 6 becomes
                // "2C-".
                if (count < 0) textbox.ResetText();
                else if (count >= textbox.TextLength) textbox.ResetText();
                else textbox.Text = textbox.Text.Substring(count);
            }
        }

        protected void RemoveSendText(int count)
        {
            RemoveText(_send_textbox, count);
        }

        public void ClearSendText()
        {
            RemoveSendText(-1);
        }

        protected void RemoveReceiveText(int count)
        {
            // The count is in bytes and is tripled into characters; -1 stays negative and clears
            // the whole box.
            RemoveText(_receive_textbox, 3 * count);
        }

        delegate void ClearReceiveCallback();
        public void ClearReceiveText()
        {
            TextBox textbox = _receive_textbox;

            // As in AddReceiveText, the list is emptied on the box's thread.
            if ((textbox != null) && textbox.InvokeRequired)
            {
                textbox.BeginInvoke(new ClearReceiveCallback(ClearReceiveText));
                return;
            }
            // Negative count clears the whole receive box before the recorded chunks are emptied.
            RemoveReceiveText(-1);

            lock (_receive_buffer_lock) {
                if (_receive_buffer != null) _receive_buffer.Clear();
            }
        }

        protected void RemoveReceiveAsciiText(int count)
        {
            RemoveText(_receive_ascii_textbox, count);
        }

        public void ClearReceiveAsciiText()
        {
            RemoveReceiveAsciiText(-1);
        }

        protected void RemoveReceiveBinaryText(int count)
        {
            // As for the receive box, the byte count is tripled into characters.
            RemoveText(_receive_binary_textbox, 3 * count);
        }

        public void ClearReceiveBinaryText()
        {
            RemoveReceiveBinaryText(-1);
        }


        /// <summary>
        /// Removes count bytes from the front of the recorded chunks, splitting a chunk when
        /// needed; a negative count never changes and so drops every chunk. For example, chunks of
        /// 3 and 4 bytes with count 5: the 3-byte chunk goes (count 2), then the last 2 bytes of
        /// the second chunk are reinserted. A count larger than the total stops when the list is
        /// empty.
        /// </summary>
        private void DropReceivedBytes(int count)
        {
            lock (_receive_buffer_lock) {
                while ((count != 0) && (_receive_buffer.Count > 0)) {
                    byte[] temp = _receive_buffer[0];
                    _receive_buffer.RemoveAt(0);
                    if ((count > 0) && (temp.Length > count)) {
                        byte[] rest = new byte[temp.Length - count];
                        Array.Copy(temp, count, rest, 0, rest.Length);
                        _receive_buffer.Insert(0, rest);
                        count = 0;
                    }
                    else if (count > 0) count -= temp.Length;
                }
            }
        }

        delegate void MoveReceivedToAsciiCallback(int count);
        public void MoveReceivedToAscii(int count)
        {
            // With no receive box there is nothing to move, and the recorded chunks are left as
            // they are.
            if (_receive_textbox == null) return;

            MoveReceivedToAsciiCallback d;
            byte[] temp, second_part;
            int k;
            string s;

            // With no ASCII box, the hex text and the matching buffered bytes are dropped.
            if (_receive_ascii_textbox == null)
            {
                RemoveReceiveText(count);
                DropReceivedBytes(count);
                return;
            }
            else if (ReceiveTextBox.InvokeRequired)
            {
                d = new MoveReceivedToAsciiCallback(MoveReceivedToAscii);
                // Re-queued on the receive box's thread so the hex text and the recorded list are
                // changed in the same order as queued appends and clears.
                ReceiveTextBox.BeginInvoke(d, new object[] { count });
            }
            else if ((!_receive_ascii_textbox.IsDisposed) && (!_receive_textbox.IsDisposed))
            {
                // The hex text is trimmed first, then the same number of bytes is taken from the
                // recorded chunks. For example, count 5 over chunks "abc" and "defg" appends "abc"
                // then "de", leaving "fg" recorded. A negative count moves all chunks, because
                // count only grows more negative.
                RemoveReceiveText(count);
                while (count != 0) {
                    lock (_receive_buffer_lock) {
                        // Stops early if fewer bytes were recorded than requested.
                        if (_receive_buffer.Count == 0) break;
                        temp = _receive_buffer[0];
                        _receive_buffer.RemoveAt(0);

                        k = temp.Length;

                        // if we only want part of this buffered item...
                        if ((count > 0) && (temp.Length > count)) {
                            second_part = new byte[temp.Length - count];
                            Array.Copy(temp, count, second_part, 0, second_part.Length);
                            _receive_buffer.Insert(0, second_part);
                            k = count;
                        }

                        s = Encoding.ASCII.GetString(temp, 0, k);
                        AddText(_receive_ascii_textbox, s);
                        count -= k;
                    }
                }
            }
        }

        delegate void MoveReceivedToBinaryCallback(int count);
        public void MoveReceivedToBinary(int count)
        {
            if (_receive_textbox == null) return;

            MoveReceivedToBinaryCallback d;
            byte[] temp, second_part;
            int k;

            // Same flow as MoveReceivedToAscii, but the moved bytes are shown as hex.
            if (_receive_binary_textbox == null)
            {
                RemoveReceiveText(count);
                DropReceivedBytes(count);
                return;
            }
            else if (ReceiveTextBox.InvokeRequired)
            {
                d = new MoveReceivedToBinaryCallback(MoveReceivedToBinary);
                ReceiveTextBox.BeginInvoke(d, new object[] { count });
            }
            else if ((!_receive_binary_textbox.IsDisposed) && (!_receive_textbox.IsDisposed))
            {
                RemoveReceiveText(count);
                while (count != 0) {
                    lock (_receive_buffer_lock) {
                        if (_receive_buffer.Count == 0) break;
                        temp = _receive_buffer[0];
                        _receive_buffer.RemoveAt(0);

                        k = temp.Length;

                        // if we only want part of this buffered item...
                        if ((count > 0) && (temp.Length > count)) {
                            second_part = new byte[temp.Length - count];
                            Array.Copy(temp, count, second_part, 0, second_part.Length);
                            _receive_buffer.Insert(0, second_part);
                            k = count;
                        }

                        // The chunk's hex is written without a trailing dash, unlike the receive
                        // box.
                        AddText(_receive_binary_textbox, BitConverter.ToString(temp, 0, k));
                        count -= k;
                    }
                }
            }
        }

        // IEquality functions
        public bool Equals(TViewStream other)
        {
            // Equal only when both are of the same concrete type and their DevicePort values
            // compare equal through DevicePort's != operator.
            if ((other == (TViewStream)null) ||
                (this.GetType() != other.GetType()) ||
                (this.DevicePort != other.DevicePort)) return false;
            else return true;
        }

        public override bool Equals(object obj)
        {
            // A null argument goes to object.Equals, which returns false.
            if (obj == null) return base.Equals(obj);
            return Equals(obj as TViewStream);
        }

        public static bool operator == (TViewStream stream_1, TViewStream stream_2)
        {
            // The cast to object makes the null test skip this operator and avoid recursion; two
            // nulls are equal, and a null left operand with a non-null right one is not.
            if ((object)stream_1 == null) return object.Equals(stream_1, stream_2);
            else return stream_1.Equals(stream_2);
        }

        public static bool operator != (TViewStream stream_1, TViewStream stream_2)
        {
            if ((object)stream_1 == null) return !object.Equals(stream_1, stream_2);
            else return !stream_1.Equals(stream_2);
        }

        public override int GetHashCode()
        {
            // The hash depends on DevicePort alone, so equal streams get equal hashes; streams of
            // different types on one port share a hash but are not equal.
            return this.DevicePort.GetHashCode();
        }
    }
}
