/*
 * Runs as a dialog that lists plot names; the user selects several and confirms with Remove, and
 * the caller then reads wasCancelled and the chosen positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// Lets the user pick the plots to remove from a chart.
    /// </summary>
    public class RemoveCurvesWindow : Form
    {
        private ListBox curveListBox;
        /// <summary>
        /// True until Remove is clicked, so Cancel, Escape or closing the window report a cancel.
        /// </summary>
        private bool _cancelled;

        public RemoveCurvesWindow()
        {
            _cancelled = true;
            curveListBox = new ListBox();
            curveListBox.Location = new Point(12, 12);
            curveListBox.Size = new Size(500, 240);
            // Each click toggles one item's selection without Ctrl or Shift.
            curveListBox.SelectionMode = SelectionMode.MultiSimple;
            Button removeButton = new Button();
            removeButton.Text = "Remove";
            removeButton.Location = new Point(356, 260);
            removeButton.Click += new EventHandler(removeButton_Click);
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(437, 260);
            cancelButton.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { curveListBox, removeButton, cancelButton });
            CancelButton = cancelButton;
            ClientSize = new Size(524, 295);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Remove Plots";
        }

        /// <summary>
        /// Call once before showing the window.
        /// </summary>
        public void Setup(List<string> curve_names)
        {
            // Items are appended, not replaced, so a second call would add duplicates whose
            // positions no longer match the caller's list.
            foreach (string name in curve_names)
                curveListBox.Items.Add(name);
        }

        public bool wasCancelled()
        {
            return _cancelled;
        }

        /// <summary>
        /// Positions in the list passed to Setup, in ascending order.
        /// </summary>
        public List<int> WhichCurves()
        {
            // Selections are read even after a cancel, so the caller must check wasCancelled
            // first.
            List<int> ret = new List<int>();
            foreach (int i in curveListBox.SelectedIndices)
                ret.Add(i);
            // Sorting makes the order explicit: selecting 3 and then 1 gives 1, 3.
            ret.Sort();
            return ret;
        }

        private void removeButton_Click(object sender, EventArgs e)
        {
            Debug.log(GetType().ToString() + " remove");
            _cancelled = false;
            Close();
        }
    }
}
