/*
 * Runs as a dialog that shows the given items checked and reports, by index, which ones the user
 * left checked after pressing OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// Lets the user pick the sensors of a device to show.
    /// </summary>
    public class PortSelector : Form
    {
        private CheckedListBox portListBox;
        /// <summary>
        /// Starts true so that Cancel, Escape or closing the window all count as cancelled; only
        /// the OK button clears it.
        /// </summary>
        private bool _cancelled;

        public PortSelector()
        {
            _cancelled = true;
            portListBox = new CheckedListBox();
            portListBox.Location = new Point(12, 30);
            portListBox.Size = new Size(200, 120);
            // One click toggles a check box instead of first selecting the row.
            portListBox.CheckOnClick = true;
            Label label = new Label();
            label.Text = "Sensors to show:";
            label.Location = new Point(12, 10);
            label.AutoSize = true;
            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.Location = new Point(56, 158);
            okButton.Click += new EventHandler(okButton_Click);
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(137, 158);
            cancelButton.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { label, portListBox, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(224, 193);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = "Select Sensors";
        }

        /// <summary>
        /// The items are shown checked.
        /// </summary>
        public void SetItems(object[] items)
        {
            // The list is cleared first, so its positions match the indexes of the array passed
            // in.
            portListBox.Items.Clear();
            foreach (object item in items)
                portListBox.Items.Add(item, true);
        }

        /// <summary>
        /// Indexes into the items given to SetItems; empty when cancelled.
        /// </summary>
        public List<int> getSelectedItems()
        {
            List<int> ret = new List<int>();
            if (_cancelled)
                return ret;
            // CheckedIndices come in list order: with items a, b and c and b unchecked, the result
            // is 0 and 2. Pressing OK with nothing checked returns the same empty list as a
            // cancel.
            foreach (int i in portListBox.CheckedIndices)
                ret.Add(i);
            return ret;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            _cancelled = false;
            Close();
        }
    }
}
