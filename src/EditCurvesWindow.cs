/*
 * Runs a dialog that lists curves and charts and records which of three actions the user picked.
 * The caller runs Setup, shows the form, and after it closes reads GetResult, WhichCurves and
 * WhichExistingChart. Each button stores its result and closes the form. Setup is what sets result
 * to CANCEL, so closing the window any other way reports CANCEL. Without Setup, the field keeps
 * the enum's zero value, MOVE_TO_EXISTING_CHART.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TView
{
    public partial class EditCurvesWindow : Form
    {
        private Result result;

        public EditCurvesWindow()
        {
            InitializeComponent();
        }

        public void Setup(List<string> curve_names, List<string> chart_names)
        {
            this.result = Result.CANCEL;
            for (int i = 0; i < curve_names.Count; ++i)
            {
                this.curveListBox.Items.Add(curve_names[i]);
            }
            for (int i = 0; i < chart_names.Count; ++i)
            {
                this.chartComboBox.Items.Add(chart_names[i]);
            }
            // With no charts, the combo box and the Move button are disabled, so the user can only
            // choose a new chart or cancel, and WhichExistingChart returns -1.
            if (chart_names.Count > 0)
            {
                this.chartComboBox.SelectedIndex = 0;
                this.chartComboBox.Enabled = true;
                this.moveButton.Enabled = true;
            }
            else
            {
                this.chartComboBox.Enabled = false;
                this.moveButton.Enabled = false;
            }
        }
        public Result GetResult()
        {
            return this.result;
        }
        /// <summary>
        /// The returned value indexes the chart_names list that was passed to Setup.
        /// </summary>
        public int WhichExistingChart()
        {
            return this.chartComboBox.SelectedIndex;
        }
        /// <summary>
        /// Returns positions in curve_names for the selected curves; the list is empty when none
        /// are selected.
        /// </summary>
        public List<int> WhichCurves()
        {
            List<int> ret = new List<int>();
            ListBox.SelectedIndexCollection indices = this.curveListBox.SelectedIndices;
            for (int i = 0; i < indices.Count; ++i)
            {
                ret.Add(indices[i]);
            }
            return ret;
        }
        private void moveButton_Click(object sender, EventArgs e)
        {
            Debug.log(GetType().ToString() + " move");
            this.result = Result.MOVE_TO_EXISTING_CHART;
            Close();
        }
        private void moveToNewChartButton_Click(object sender, EventArgs e)
        {
            Debug.log(GetType().ToString() + " move to new chart");
            this.result = Result.MOVE_TO_NEW_CHART;
            Close();
        }
        private void cancelButton_Click(object sender, EventArgs e)
        {
            Debug.log(GetType().ToString() + " cancel");
            this.result = Result.CANCEL;
            Close();
        }
        private void curveListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
        }
        public enum Result
        {
            MOVE_TO_EXISTING_CHART,
            MOVE_TO_NEW_CHART,
            CANCEL
        }
    }
}
